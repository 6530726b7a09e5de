/*
 * Writes objects as an indented XML dump under a root element and reads such dumps back, creating
 * objects and passing them to a callback. When writing, each object becomes an element named after
 * its type's simple name, its public String and Int64 fields become attributes, and fields whose
 * type is registered as embedded become nested elements that carry a fieldName attribute. When
 * reading, each tag is joined with the configured namespace and assembly to find a type, and
 * attributes fill the matching fields. A nested element with fieldName is assigned to that field
 * of the object on top of the read stack.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Collections;
using System.Collections.Specialized;
using System.Runtime.Serialization;
using ForeignMigratorCore.Logger;

namespace ForeignMigratorCore
{
	public class SerialXmlTextFormatter
	{
		public const string stringTypeConst="System.String";
		public const string int64TypeConst="System.Int64";
		public const string fieldNameConst="fieldName";
		public const string dumpConst="dump";

		/// <summary>
		/// Entry on the read stack: the created object and the fieldName attribute it was read
		/// under, which is null for an object that is not embedded.
		/// </summary>
		private class ObjectDescription
		{
			public object obj;
			public string fieldName;
			public ObjectDescription(object obj,string fieldName)
			{
				this.obj=obj;
				this.fieldName=fieldName;
			}
		}

		#region Constructor and Destructor
		public SerialXmlTextFormatter(ReadCallback readCallback,string assemblyName,string nameSpace)
		{
			this.readCallback=readCallback;
			this.assemblyName=assemblyName;
			this.nameSpace=nameSpace;

			embeddedTypes= new ArrayList();
			returnableTypes= new ArrayList();
			openedElements = new ArrayList();
		}
		#endregion

		#region Public methods

		// Set fields's type which should be stored as embedded object
		public void AddEmbeddedType(string type)
		{
			embeddedTypes.Add(type);
		}

		// if fieldName specified for embbeded object, then by default object with specified type will not be
		// passed to callback. This method addes exception from this rule
		public void AddReturnableType(string type)
		{
			returnableTypes.Add(type);
		}

		//Initializes writing
		public void BeginWrite(Stream stream)
		{
			if(stream==null)
				throw new ArgumentNullException("Stream");

			// Every Begin, End and Write method needs this writer, so BeginWrite must come first.
			writer=new XmlTextWriter(stream,null);
			writer.Formatting=Formatting.Indented;
			writer.WriteStartElement(SerialXmlTextFormatter.dumpConst);
		}

		//Finalizes writing
		public void EndWrite()
		{
			if(writer==null)
				throw new NullReferenceException("XmlTextWriter");

			writer.WriteEndElement();
			writer.Flush();
		}

		//Begin writing object
		public void BeginWriteObject(Object obj)
		{
			if(obj==null)
				throw new ArgumentNullException("object");

			if(writer==null)
				throw new NullReferenceException("XmlTextWriter");

			// The element is opened and its attributes are written before any child. This is why
			// embedded fields are written later in EndWriteObject, and why WriteEmbeddedFields can
			// still add fieldName after BeginWriteObject.
			writer.WriteStartElement(obj.GetType().Name);
			openedElements.Add(obj);
			WriteAttributes(obj);
		}

		//Finalizes writing object
		public void EndWriteObject(Object obj)
		{
			if(obj==null)
				throw new ArgumentNullException("object");

			// Embedded fields become the last children before the element is closed, and nested
			// embedded fields recurse through the same pair of calls.
			WriteEmbeddedFields(obj);
			writer.WriteEndElement();
			writer.Flush();
			openedElements.Remove(obj);
		}

		//Write last objects not completed
		public void ForceEndWrite()
		{
			// Closes unfinished objects from the most recently opened outward, so the XML stays
			// balanced. Each EndWriteObject removes its object, which ends the loop.
			while(openedElements.Count>0)
			{
				object obj=openedElements[openedElements.Count-1];
				string msg=String.Format("SerialXmlTextFormatter: force write end element for object {0}",obj);
				FileLog.AddLog(msg);
				EndWriteObject(obj);
			}
		}

		public void WriteObject(Object obj)
		{
			BeginWriteObject(obj);
			EndWriteObject(obj);
		}

		// Initializes reading from stream
		public void Read(Stream stream)
		{
			if(stream==null)
				throw new ArgumentNullException("Stream");

			reader=new XmlTextReader(stream);
			// A null resolver keeps external references from being fetched.
			// WhitespaceHandling.None stops the writer's indentation from showing up as nodes.
			reader.XmlResolver=null;
			reader.WhitespaceHandling=WhitespaceHandling.None;

			// move to first tag
			if(!reader.Read()) return;
			reader.MoveToContent();
			// check is tag format formatter spesific
			if(reader.Name!=SerialXmlTextFormatter.dumpConst) return;

			// read all objects
			ArrayList objects=new ArrayList();
			// The root element itself goes through BeginReadObject. If it is rejected, the whole
			// dump is skipped.
			if(!BeginReadObject(objects)) 
			{
				// skip section
				reader.ReadInnerXml();
				return;
			}
			// ReadInnerXml leaves the reader on the node after the skipped element, so the next
			// loop pass must not call Read again or that node would be lost.
			bool readNext=true;
			while(true)
			{
				// after skipping a section the reader already stands on the next node
				if(readNext && !reader.Read())
					break;
				readNext=true;
				switch(reader.NodeType)
				{
					case XmlNodeType.Element:
						bool skipSection=!BeginReadObject(objects);
						if(skipSection)
						{
							reader.ReadInnerXml();
							readNext=false;
							break;
						}
						// An empty element produces no EndElement node, so an accepted empty
						// element is ended at once. Other accepted elements are pushed and are
						// ended by their EndElement.
						if(reader.IsEmptyElement)
							EndReadObject(objects);
						break;
					case XmlNodeType.EndElement:
						EndReadObject(objects);
						break;
				}
			}
			// After the stream ends, the object still on top of the stack is ended once more.
			EndReadObject(objects);
		}

		// returns true if :
		// 1) type corresponding to tag exists
		// 2) object created successfully
		// 3) there is not field 'fieldName' for object or type of object was set by 'AddReturnableType op
		// 4) readCallback.Invoke returns true
		public bool BeginReadObject(ArrayList objects)
		{
			StringDictionary attributes=ReadCurrentAttributes();
			// Example: nameSpace "App.Data", tag "Order" and assemblyName "AppData" give
			// "App.Data.Order,AppData".
			string strType=nameSpace+"."+reader.Name+","+assemblyName;
			Type objType=null;
			
			try
			{
				objType=Utilities.GetTypeByAssemblyQualifiedName(strType,true);
			}
			catch(Exception e)
			{
				Logger.Logger.Warning(String.Format("Cannot get type corresponding <{0}> tag. Skip section.",reader.Name),e.Message);
				return false;
			}
			object obj=null;
			try
			{
				obj=Activator.CreateInstance(objType);
			}
			catch(MissingMethodException)
			{
				// class does not have parameterless ctor
				obj=FormatterServices.GetUninitializedObject(objType);
			}
			ReadFromAttributes(obj,attributes);

			// Only accepted objects are pushed, so the element is assigned to the public field
			// named by fieldName on the nearest accepted ancestor.
			if(objects.Count!=0 && attributes.ContainsKey(SerialXmlTextFormatter.fieldNameConst))
			{
				ObjectDescription lastObject=(ObjectDescription)objects[objects.Count-1];
				lastObject.obj.GetType().GetField(attributes[SerialXmlTextFormatter.fieldNameConst]).SetValue(lastObject.obj,obj);
			}

			bool callRes=false;
			if(readCallback!=null)
			{
				// An embedded child is normally not passed to the callback, so it returns false
				// and Read skips its inner XML. Its value has already been set on the parent.
				if(!attributes.ContainsKey(SerialXmlTextFormatter.fieldNameConst) || returnableTypes.Contains(reader.Name))
				{
					callRes=readCallback(obj,ReadStage.Begin);
					if(callRes)
					{
						// add object to process it on EndRead
						objects.Add(new ObjectDescription(obj,attributes[SerialXmlTextFormatter.fieldNameConst]));
					}
				}
			}
			return callRes;
		}

		/// <summary>
		/// Ends only the object on top of the stack, calls the callback with End, and pops it. With
		/// no callback, nothing is ever pushed, so this returns at once.
		/// </summary>
		public void EndReadObject(ArrayList objects)
		{
			if(objects.Count==0)
				return;

			ObjectDescription obj=(ObjectDescription)objects[objects.Count-1];
			if(readCallback!=null)
			{
				if(obj.fieldName==null || returnableTypes.Contains(obj.obj.GetType().Name))
				{
					readCallback(obj.obj,ReadStage.End);
					objects.Remove(obj);
				}
			}
		}
		#endregion

		#region Private methods

		/// <summary>
		/// StringDictionary keys ignore case, so the later lookups by field name match attributes
		/// regardless of case. MoveToElement puts the reader back on the element, because callers
		/// read its Name and IsEmptyElement next.
		/// </summary>
		private StringDictionary ReadCurrentAttributes()
		{
			StringDictionary dictionary=new StringDictionary();
			if(reader.NodeType!=XmlNodeType.Element)
				return dictionary;
			while(reader.MoveToNextAttribute())
			{
				dictionary[reader.Name]=reader.Value;
			}
			// move to element
			reader.MoveToElement();
			return dictionary;
		}

		private void catchFieldChange(object obj,FieldInfo field)
		{
			if(obj==null)
				return;
			// Objects implementing ICatchFieldChange are told the name of each field set from an
			// attribute.
			ICatchFieldChange asCatch=obj as ICatchFieldChange;
			if(asCatch!=null)
				asCatch.FieldChanged(field.Name);
		}

		/// <summary>
		/// Fills only public instance fields whose type is exactly String or Int64. A field with no
		/// attribute keeps its current value. A failure on one field is wrapped with the type and
		/// field name and passed to Msc.HandleException, whose second argument is false only for a
		/// FormatException.
		/// </summary>
		private void ReadFromAttributes(Object obj,StringDictionary attributes)
		{
			//public|field|setfield
			FieldInfo[] fields=obj.GetType().GetFields(BindingFlags.Instance|BindingFlags.Public|BindingFlags.SetField);
			foreach(FieldInfo field in fields)
			{
				try
				{
					if(field.FieldType.ToString()==SerialXmlTextFormatter.stringTypeConst)
					{
						if(attributes[field.Name]!=null)
						{
							field.SetValue(obj,attributes[field.Name]);
							catchFieldChange(obj,field);
						}
					}
					else if(field.FieldType.ToString()==SerialXmlTextFormatter.int64TypeConst)
					{
						if(attributes[field.Name]!=null)
						{
							field.SetValue(obj,Convert.ToInt64(attributes[field.Name]));
							catchFieldChange(obj,field);
						}
					}
				}
				catch(Exception e)
				{
					// something wrong with conversion(may be)
					InvalidOperationException inEx=new InvalidOperationException(obj.GetType().Name+": invalid attribute "+field.Name,e);
					Msc.HandleException(inEx,(e is FormatException)?false:true,true);
				}
			}
		}

		/// <summary>
		/// Null values and empty strings are not written, so on reading, those fields keep whatever
		/// value the created object already has.
		/// </summary>
		private void WriteAttributes(Object obj)
		{
			FieldInfo[] fields=obj.GetType().GetFields(BindingFlags.Instance|BindingFlags.Public|BindingFlags.GetField);
			foreach(FieldInfo field in fields)
			{
				object fieldValue=field.GetValue(obj);
				if(fieldValue==null)
					continue;

				switch(field.FieldType.ToString())
				{
					case SerialXmlTextFormatter.stringTypeConst:
						string s=(string)fieldValue;
						if(s.Length!=0)
							writer.WriteAttributeString(field.Name,s);
						break;
					case SerialXmlTextFormatter.int64TypeConst:
						writer.WriteAttributeString(field.Name,Convert.ToString(field.GetValue(obj)));
						break;
				}
			}
		}

		public void WriteEmbeddedFields(Object obj)
		{
			// GetFields() returns the public fields. A field is treated as embedded when the
			// simple name of its type is in embeddedTypes.
			FieldInfo[] fields=obj.GetType().GetFields();
			foreach(FieldInfo field in fields)
			{
				if(embeddedTypes.Contains(field.FieldType.Name))
				{
					object oField=field.GetValue(obj);
					if(oField!=null)
					{
						BeginWriteObject(oField);
						writer.WriteAttributeString(SerialXmlTextFormatter.fieldNameConst,field.Name);
						EndWriteObject(oField);
					}
				}
			}
		}
		#endregion

		#region Private vars
		/// <summary>
		/// Simple type names of fields that are written as nested elements.
		/// </summary>
		private ArrayList embeddedTypes;
		/// <summary>
		/// Tag names and simple type names that are still passed to the callback when they carry
		/// fieldName.
		/// </summary>
		private ArrayList returnableTypes;
		private XmlTextWriter writer;
		private XmlTextReader reader;
		private ReadCallback readCallback;
		private string assemblyName;
		private string nameSpace;
		/// <summary>
		/// Objects whose element is open and not yet closed, in the order they were opened.
		/// </summary>
		private ArrayList openedElements;
		#endregion
	}

}
