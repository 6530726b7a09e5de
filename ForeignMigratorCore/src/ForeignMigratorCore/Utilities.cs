/*
 * Resolves a type from an assembly-qualified name. It first tries Type.GetType while ignoring
 * case. If that fails, it looks for a loaded assembly in the current AppDomain whose simple name
 * matches the assembly part, and asks that assembly for the type.
 */
using System;
using System.Reflection;

namespace ForeignMigratorCore
{
	public sealed class Utilities
	{
		public static Type GetTypeByAssemblyQualifiedName(string asmQualifiedName)
		{
			return GetTypeByAssemblyQualifiedName(asmQualifiedName,false);
		}
		public static Type GetTypeByAssemblyQualifiedName(string asmQualifiedName,bool throwOnError)
		{
			if(asmQualifiedName==null || asmQualifiedName==String.Empty)
			{
				if(throwOnError)
					throw new ArgumentNullException("asmQualifiedName");
				else
					return null;
			}
			// try to get type
			Type t=Type.GetType(asmQualifiedName,false,true);
			if(t!=null)
				return t;
			// get cannot get type because for example, type compiled in DynamicAssembly
			string[] strs=asmQualifiedName.Split(new char[]{','});
			string typeName=strs[0].Trim();
			if(strs.Length<2)
			{
				if(throwOnError)
					throw new ArgumentException("Invalid type qualified format.");
				else
					return null;
			}

			string asmName=strs[1].Trim();
			Assembly asm=null;
			foreach(Assembly a in AppDomain.CurrentDomain.GetAssemblies())
			{
				// The assembly's simple name is compared without regard to case.
				if(String.Compare(a.GetName().Name,asmName,true)==0)
				{
					asm=a;
					break;
				}
			}
			if(asm==null)
			{
				if(throwOnError)
					throw new ArgumentException(String.Format(":Cannot load '{0}' assembly.",strs[1]));
			}
			// When throwOnError is false and no assembly matched, the null left by the failed
			// Type.GetType is returned.
			if(asm!=null)
				t=asm.GetType(typeName,throwOnError);
			return t;
		}
	}
}
