/*
 * Wraps a string as a script value; its ScriptExport members give scripts the length, characters
 * and converted copies, and the value reads back as the plain string except on the String
 * constructor.
 */
using ValsaVio.Runtime.Interop;

namespace ValsaVio.Common.ScriptingRuntime.ObjectModel
{
	/// <summary>
	/// Boxed string, as the VM wraps a string to reach its members; called as a function it
	/// converts its argument to a string.
	/// </summary>
	public class ScriptString : ScriptObject
	{
		public string value;

		public ScriptString(string value, Flags flags) : base(flags)
		{
			this.value = value;
		}

		[ScriptExport]
		public int length
		{
			get { return value.Length; }
		}

		[ScriptExport]
		public string charAt(int index)
		{
			// An index outside the string gives "" rather than an exception, e.g. charAt(5) on
			// "abc".
			return index >= 0 && index < value.Length ? value.Substring(index, 1) : "";
		}

		[ScriptExport]
		public int indexOf(string s)
		{
			return value.IndexOf(s);
		}

		[ScriptExport]
		public string substring(int start, int end)
		{
			// Both bounds are clamped into 0..Length and a reversed pair is swapped: on "abcdef",
			// substring(4, 1) returns "bcd".
			start = System.Math.Max(0, System.Math.Min(start, value.Length));
			end = System.Math.Max(0, System.Math.Min(end, value.Length));
			return start <= end ? value.Substring(start, end - start) : value.Substring(end, start - end);
		}

		[ScriptExport]
		public string toLowerCase()
		{
			return value.ToLower();
		}

		[ScriptExport]
		public string toUpperCase()
		{
			return value.ToUpper();
		}

		public override object getValue()
		{
			// The constructor instance yields itself, not its text.
			if ((flags & Flags.Constructor) != 0)
				return this;
			return value;
		}

		public override void setValue(object o)
		{
			if ((flags & Flags.Writable) == 0)
				throw new ScriptingRuntimeException(ValsaVio.Runtime.ErrorCode.TypeError);
			value = ScriptConvert.toString(o);
		}

		public override object call(object[] args)
		{
			// With no argument the result is the empty string.
			return args.Length == 0 ? "" : ScriptConvert.toString(args[0]);
		}

		public override string getTypeName()
		{
			return "string";
		}

		public override string getClassName()
		{
			return "String";
		}

		public override string toString()
		{
			return value;
		}
	}
}
