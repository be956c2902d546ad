/*
 * Declares attributes for script interop: a class attribute with an export name, and markers for
 * fields, properties and parameters, each allowed at most once per target.
 */
using System;

namespace ValsaVio.Runtime.Interop
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class ScriptHost : Attribute
	{
		/// <summary>
		/// A public field, so it can be set as a named argument where the attribute is applied.
		/// </summary>
		public string ExportName;
	}
	
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
	public class ReadOnlyAttribute : Attribute { }
	
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, AllowMultiple = false)]
	public class NullableAttribute : Attribute { }
	
	[AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false)]
	public class OptionalAttribute : Attribute { }
}
