/*
 * Marker attribute without data, allowed once on any kind of target.
 */
using System;
namespace ValsaVio.Runtime.Interop
{
	[AttributeUsage(AttributeTargets.All,
		AllowMultiple = false)]
	public class ScriptExport : System.Attribute
	{
		public ScriptExport()
		{
		}
	}
}
