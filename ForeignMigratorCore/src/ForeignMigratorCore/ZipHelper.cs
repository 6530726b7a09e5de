/*
 * Edits a zip archive on disk in place: the constructor opens the file for reading and writing,
 * builds a zip input stream and a zip output stream over that same FileStream through reflection
 * on a SharpZipLib assembly loaded at runtime, and lists the entries of the central directory.
 * m_headersOffset marks where entry data ends. ReplaceFileInArchive slides the data that follows
 * the old entry back over it, truncates the file at m_headersOffset and appends the new entry
 * there. Extract seeks to an entry and copies it out. Dispose writes the closing entry list only
 * after a replacement, then closes the file.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections;


namespace ForeignMigratorCore
{
	public class ZipHelper: IDisposable
	{
		public ZipHelper(string filename)
		{
			if(filename==null)
				throw new ArgumentNullException("filename");
			if(filename==String.Empty)
				throw new ArgumentException("filename is empty string");
			if(!FileUtils.IsFileExists(filename))
				throw new ArgumentNullException(String.Format("File [{0}] does not exists",filename));
			m_filename=filename;

			m_fileStream=File.Open(filename,FileMode.Open,FileAccess.ReadWrite);
			// A failure after the file is opened closes it again, so it is not left locked.
			try
			{
				m_inputStream=(Stream)System.Activator.CreateInstance(s_zipInputStreamType,m_fileStream);
				m_outputStream=(Stream)System.Activator.CreateInstance(s_zipOutputStreamType,m_fileStream);

				// Walks the central directory, keeping every entry in m_zipEntries and remembering the
				// one with the largest Offset, which is the entry stored last in the file.
				object entry=s_zipInputStreamType.InvokeMember("GetFirstCentralZipEntry",
					BindingFlags.Public|BindingFlags.Instance|BindingFlags.InvokeMethod,
					null,m_inputStream,new object[]{});
				object readyEntry=null;
				long lastOffset=0;
				while(entry!=null)
				{
					m_zipEntries.Add(entry);
					long offset=(long)s_zipEntryType.InvokeMember("Offset",BindingFlags.Public|BindingFlags.Instance|BindingFlags.GetProperty,
						null,entry,null);

					// The readyEntry==null test makes the first entry the starting candidate even when
					// its Offset is 0, because lastOffset also starts at 0.
					if(readyEntry==null || lastOffset<offset)
					{
						readyEntry=entry;
						lastOffset=offset;
					}
					entry=s_zipInputStreamType.InvokeMember("GetNextCentralZipEntry",
						BindingFlags.Public|BindingFlags.Instance|BindingFlags.InvokeMethod,
						null,m_inputStream,new object[]{});
				}

				long entryTotalSize=(long)s_zipEntryType.InvokeMember("TotalSize",BindingFlags.Public|BindingFlags.Instance|BindingFlags.GetProperty,
					null,readyEntry,null);
				// Example: the last stored entry starts at 1200 and has a TotalSize of 300, so entry
				// data is taken to end at 1500, and appended entries begin there.
				m_headersOffset=lastOffset+entryTotalSize;
			}
			catch
			{
				m_fileStream.Close();
				throw;
			}
		}

		~ZipHelper()
		{
			// From the finalizer only the disposed flag is set; nothing is written and no stream
			// is touched.
			dispose(false);
		}

		#region Public methods
		/// <summary>
		/// Copies one entry, found by case-insensitive name, to destFile, creating or overwriting
		/// it. It seeks the input stream to the entry's Offset and calls GetNextEntry, so the Reads
		/// that follow return that entry's data until they return 0.
		/// </summary>
		public void Extract(string filename,string destFile)
		{
			checkDisposed();
			if(filename==null)
				throw new ArgumentNullException("filename");
			if(filename==String.Empty)
				throw new ArgumentException("filename is empty string");
			object entry=getEntry(filename,false);
			if(entry==null)
				throw new ArgumentOutOfRangeException(String.Format("Enrty [{0}] was not found in archive",filename));
			if(destFile==null)
				throw new ArgumentNullException("destFile");
			if(destFile==String.Empty)
				throw new ArgumentException("destFile is empty string");
			using(FileStream fs=new FileStream(destFile,FileMode.Create))
			{
				byte[] buff=new byte[c_buffSize];
				m_inputStream.Position=(long)s_zipEntryType.InvokeMember("Offset",BindingFlags.Public|BindingFlags.Instance|BindingFlags.GetProperty,
					null,entry,null);
				s_zipInputStreamType.InvokeMember("GetNextEntry",
					BindingFlags.Public|BindingFlags.Instance|BindingFlags.InvokeMethod,
					null,m_inputStream,new object[]{true});
				while(true)
				{
					int size=m_inputStream.Read(buff,0,buff.Length);
					if(size<=0) 
						break;
					fs.Write(buff,0,size);
				}
				fs.Flush();
			}
		}

		/// <summary>
		/// Replaces an entry with a file from disk under a new name. The old bytes are removed by
		/// shifting the later data back, the in-memory offsets are corrected, the file is cut at
		/// the new data end, and the new entry is written there. The central directory itself is
		/// rewritten only in Dispose.
		/// </summary>
		public void ReplaceFileInArchive(string fileNameToReplace,string newFilename,string nameInArchive)
		{
			checkDisposed();
			if(fileNameToReplace==null)
				throw new ArgumentNullException("fileNameToReplace");
			if(fileNameToReplace==String.Empty)
				throw new ArgumentException("fileNameToReplace is empty string");
			object entry=getEntry(fileNameToReplace,false);
			if(entry==null)
				throw new ArgumentOutOfRangeException(String.Format("Enrty [{0}] was not found in archive",fileNameToReplace));
			if(newFilename==null)
				throw new ArgumentNullException("filename");
			if(newFilename==String.Empty)
				throw new ArgumentException("filename is empty string");
			if(!FileUtils.IsFileExists(newFilename))
				throw new ArgumentNullException(String.Format("File [{0}] does not exists",newFilename));
			if(nameInArchive==null)
				throw new ArgumentNullException("nameInArchive");
			if(nameInArchive==String.Empty)
				throw new ArgumentException("nameInArchive is empty string");

			object newEntry=Activator.CreateInstance(s_zipEntryType,new object[]{nameInArchive});
			FileInfo fileInfo=new FileInfo(newFilename);

			long removedSize=(long)s_zipEntryType.InvokeMember("TotalSize",BindingFlags.Public|BindingFlags.Instance|BindingFlags.GetProperty,
				null,entry,null);
			long entryPosition=(long)s_zipEntryType.InvokeMember("Offset",BindingFlags.Public|BindingFlags.Instance|BindingFlags.GetProperty,
				null,entry,null);
			// Example: an old entry at 100 with a TotalSize of 50 and m_headersOffset 400 has the
			// bytes from 150 onward moved down to 100, and the data end drops to 350.
			moveBlock(m_fileStream,entryPosition+removedSize,m_headersOffset,entryPosition);
			m_headersOffset-=removedSize; // changed because backward moving

			// fix modified entries
			foreach(object e in m_zipEntries)
			{
				// Entries stored after the removed one shift back by removedSize so that each
				// recorded Offset still points at its own bytes. Earlier entries keep their
				// offsets.
				long currentOffset=(long)s_zipEntryType.InvokeMember("Offset",BindingFlags.Public|BindingFlags.Instance|BindingFlags.GetProperty,
					null,e,null);
				if(currentOffset>entryPosition)
				{
					s_zipEntryType.InvokeMember("Offset",BindingFlags.SetProperty|BindingFlags.Instance|BindingFlags.Public,
						null,e,new object[]{currentOffset-removedSize});
				}
			}

			// append entry if required
			if(m_additionalZipEntries==null)
				m_additionalZipEntries=new ArrayList(m_zipEntries);
			// The first replacement seeds m_additionalZipEntries with the current entries. Both
			// lists hold the same entry objects, so later offset fixes also reach the snapshot. A
			// non-null list is what makes dispose write the directory.
			m_additionalZipEntries.Remove(entry);
			m_zipEntries.Remove(entry);

			// write new data
			m_fileStream.SetLength(m_headersOffset);

			// Truncating at m_headersOffset drops the old directory. The output stream's Offset is
			// then taken from the FileStream's current Position before the new entry is put.
			s_zipOutputStreamType.InvokeMember("Offset",BindingFlags.Public|BindingFlags.Instance|BindingFlags.SetProperty,
				null,m_outputStream,new object[]{m_fileStream.Position});
			s_zipOutputStreamType.InvokeMember("PutNextEntry",BindingFlags.Public|BindingFlags.Instance|BindingFlags.InvokeMethod,
				null,m_outputStream,new object[]{newEntry});
			using(FileStream newFile=File.OpenRead(newFilename))
			{
				byte[] buff=new byte[c_buffSize];
				int read=0;
				while((read=newFile.Read(buff,0,buff.Length))>0)
				{
					m_outputStream.Write(buff,0,read);
				}
			}
			s_zipOutputStreamType.InvokeMember("CloseEntry",BindingFlags.Public|BindingFlags.Instance|BindingFlags.InvokeMethod,null,m_outputStream,new object[]{});
			// The code treats the TotalSize of the closed entry as the bytes just appended, so
			// m_headersOffset moves to the new data end, ready for a further replacement.
			long newEntrySize=(long)s_zipEntryType.InvokeMember("TotalSize",BindingFlags.Public|BindingFlags.Instance|BindingFlags.GetProperty,
				null,newEntry,null);
			m_headersOffset+=newEntrySize;
			m_zipEntries.Add(newEntry);
		}
		#endregion

		#region private methods

		/// <summary>
		/// Linear search by Name that returns the first match or null. caseSensitivity is inverted
		/// into String.Compare's ignoreCase flag, so false, the value every caller here passes,
		/// matches without regard to case.
		/// </summary>
		private object getEntry(string filename,bool caseSensitivity)
		{
			checkDisposed();
			bool boolCaseSensitivity=!caseSensitivity;
			foreach(object entry in m_zipEntries)
			{
				string name=(string)s_zipEntryType.InvokeMember("Name",
					BindingFlags.Public|BindingFlags.Instance|BindingFlags.GetProperty,
					null,entry,null);
				if(String.Compare(name,filename,boolCaseSensitivity)==0)
					return entry;
			}
			return null;
		}

		/// <summary>
		/// Copies the bytes from blockStart up to blockEnd (exclusive) down to destPos, one chunk
		/// at a time, reading each chunk before writing it. Only backward moves are allowed, so
		/// every write lands behind bytes that are still unread. The loop also stops early when
		/// Read returns 0.
		/// </summary>
		private void moveBlock(Stream stream,long blockStart,long blockEnd,long destPos)
		{
			checkDisposed();
			// only backward moving allowed
			if(destPos>blockStart)
				throw new ArgumentOutOfRangeException("blockStart must be not less then destPos");
			if(destPos==blockStart)
				return;

			long newPos=destPos;
			long pos=blockStart;
			// The buffer is capped by both the gap and c_buffSize. For example, a gap of 50 bytes
			// gives a 50-byte buffer, and a gap of 10000 gives 4096.
			byte[] temp=new byte[Math.Min(c_buffSize,blockStart-destPos)];
			while(pos<blockEnd)
			{
				stream.Position=pos;
				int read=stream.Read(temp,0,Math.Min(temp.Length,(int)(blockEnd-pos)));
				if(read<=0) 
					break;
				stream.Position=newPos;
				stream.Write(temp,0,read);
				pos+=read;
				newPos+=read;
			}
			stream.Flush();
		}
		#endregion

		#region IDispose
		public void Dispose()
		{
			dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Only the explicit path writes anything. After a replacement it hands the remaining
		/// original entries to the output stream as AdditionEntries and calls Finish to write the
		/// directory, then closes the FileStream. m_disposed is set on both paths, so later calls
		/// throw ObjectDisposedException.
		/// </summary>
		private void dispose(bool disposing)
		{
			if(!m_disposed)
			{
				if(disposing)
				{
					if(m_additionalZipEntries!=null)
					{
						s_zipOutputStreamType.InvokeMember("AdditionEntries",BindingFlags.Instance|BindingFlags.Public|BindingFlags.SetProperty,
							null,m_outputStream,new object[]{m_additionalZipEntries});
						s_zipOutputStreamType.InvokeMember("Finish",BindingFlags.Instance|BindingFlags.Public|BindingFlags.InvokeMethod,
							null,m_outputStream,new object[]{});
					}
					m_fileStream.Close();
					m_zipEntries.Clear();
				}
			}
			m_disposed=true;
		}

		private void checkDisposed()
		{
			if(m_disposed) throw new ObjectDisposedException(typeof(ZipHelper).ToString());
		}
		#endregion

		#region private fields
		/// <summary>
		/// Chunk size in bytes for copying file data.
		/// </summary>
		const long c_buffSize=0x1000;

		/// <summary>
		/// Loaded from the work directory when the class is first used. The zip types are looked up
		/// by full name and used only through InvokeMember and Activator.
		/// </summary>
		private static Assembly s_sharpZipLibAsm=AssemblyLoader.LoadAssembly(Path.Combine(MigratorConfig.WorkDirectory,"ICSharpCode.SharpZipLib.dll"));
		private static Type s_zipOutputStreamType=s_sharpZipLibAsm.GetType("ICSharpCode.SharpZipLib.Zip.ZipOutputStream");
		private static Type s_zipInputStreamType=s_sharpZipLibAsm.GetType("ICSharpCode.SharpZipLib.Zip.ZipInputStream");
		private static Type s_zipEntryType=s_sharpZipLibAsm.GetType("ICSharpCode.SharpZipLib.Zip.ZipEntry");

		/// <summary>
		/// Current entries, whose Offset values are kept in step with the bytes on disk after each
		/// replacement.
		/// </summary>
		private ArrayList m_zipEntries=new ArrayList();
		/// <summary>
		/// Stays null until the first replacement, and dispose reads it as the signal to write a
		/// new directory.
		/// </summary>
		private ArrayList m_additionalZipEntries=null;
		private string m_filename;
		private Stream m_inputStream;
		private Stream m_outputStream;
		private Stream m_fileStream;
		/// <summary>
		/// End of entry data. New entries are appended here, and the file is truncated to this
		/// length.
		/// </summary>
		private long m_headersOffset;
		private bool m_disposed;
		#endregion
	}
}
