/*
 * File operations that, when needed, map paths onto a remote host and then call System.IO.File.
 * The overloads that take a local flag send each non-local path through BuildRemotePath unless
 * workInLocalMachine is set. The shorter overloads treat their paths as remote; Copy reads from a
 * remote source and writes to a local destination. Copy and Delete pass any exception to
 * Msc.HandleException instead of throwing, but Exists has no such guard.
 */
using System;
using System.IO;

namespace ForeignMigratorCore
{
	/// <summary>
	/// Summary description for RemoteHostFile.
	/// </summary>
	public class RemoteHostFile : RemoteHostFileSystemBase
	{
		public RemoteHostFile(string hostName, string user, string password) : base(hostName, user, password)
		{
		}

		public override void Copy(string src, bool localSrc, string dest, bool localDest, bool overwrite)
		{
			try
			{
				// On the local machine the local flags are ignored and both paths are used exactly
				// as given.
				if (!workInLocalMachine)
				{
					src = localSrc ? src : BuildRemotePath(src);
					dest = localDest ? dest : BuildRemotePath(dest);
				}
				File.Copy(src, dest, overwrite);
			}
			catch (Exception err)
			{
				Msc.HandleException(err, true, true);
			}
		}

		public override void Copy(string src, string dest, bool overwrite)
		{
			// from the remote host to the local machine
			Copy(src, false, dest, true, overwrite);
		}

		public override bool Exists(string path, bool local)
		{
			if (!workInLocalMachine)
			{
				path = local ? path : BuildRemotePath(path);
			}
			return File.Exists(path);
		}

		public override bool Exists(string path)
		{
			return Exists(path, false);
		}

		public override void Delete(string path, bool local)
		{
			try
			{
				if (!workInLocalMachine)
				{
					path = local ? path : BuildRemotePath(path);
				}
				File.Delete(path);
			}
			catch (Exception err)
			{
				Msc.HandleException(err, true, true);
			}
		}

		public override void Delete(string path)
		{
			Delete(path, false);
		}
	}
}
