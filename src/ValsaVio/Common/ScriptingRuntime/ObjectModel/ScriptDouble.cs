/*
 * Wraps a script number as a Double and exposes numeric limits and formatting methods to scripts.
 * getValue returns the object itself when the Constructor flag is set, and a boxed double
 * otherwise; setValue needs Writable, otherwise TypeError. call converts its argument without
 * creating an object, while construct builds a new wrapper, with 0 for both when no argument is
 * given.
 */
using System;
using System.Globalization;
using ValsaVio.Runtime.Interop;

namespace ValsaVio.Common.ScriptingRuntime.ObjectModel
{
	internal class ScriptDouble : ScriptObject
	{
		#region Fields
		public Double value;
		#endregion

		#region Constructors
		public ScriptDouble(Double value)
		{
			this.value = value;
		}

		public ScriptDouble(Double value, Flags flags) : base(flags) { this.value = value; }
		#endregion
		#region Script Properties
		[ScriptExport]
		public Double MAX_VALUE { get { return Double.MaxValue;} }

		[ScriptExport]
		public Double MIN_VALUE { get { return Double.MinValue; } }

		[ScriptExport]
		public Double NaN { get { return Double.NaN; } }

		[ScriptExport]
		public Double NEGATIVE_INFINITY { get { return Double.NegativeInfinity; } }

		[ScriptExport]
		public Double POSITIVE_INFINITY { get { return Double.PositiveInfinity; } }
		#endregion
		#region Script Methods
		/// <summary>
		/// Uses the fixed-point "F" format with en-US number formatting, where NumberDecimalDigits
		/// sets the digits after the point, so 3.14159 with 2 gives "3.14".
		/// </summary>
		[ScriptExport]
		public string toFixed(int fractionDigits)
		{
			NumberFormatInfo nfi= new CultureInfo("en-US", false).NumberFormat;

			nfi.NumberDecimalDigits = fractionDigits;
			return value.ToString("F", nfi);
		}

		/// <summary>
		/// Uses the "e" format in the current culture, so 1234.5 with 2 gives "1.23e+003".
		/// </summary>
		[ScriptExport]
		public string toExponential(int fractionDigits)
		{
			return value.ToString("e"+ fractionDigits);
		}

		/// <summary>
		/// A prec outside 0 to 21 throws InvalidSortArgument. The integer digits are counted from
		/// value.ToString() split on '.'. If prec is smaller than that count, the result is
		/// scientific with prec significant digits; otherwise it is toFixed with prec minus the
		/// count, so 123.456 with 5 gives toFixed(2), "123.46".
		/// </summary>
		[ScriptExport]
		public string toPrecision(int prec)
		{
			NumberFormatInfo nfi= new CultureInfo("en-US", false).NumberFormat;

			nfi.NumberDecimalDigits = prec;

			if (nfi.NumberDecimalDigits < 0 || nfi.NumberDecimalDigits > 21)
				throw new ScriptingRuntimeException(ValsaVio.Runtime.ErrorCode.InvalidSortArgument);

			string [] doubleTokens = value.ToString().Split('.');

			if (doubleTokens.Length > 1)
			{
				if (nfi.NumberDecimalDigits < doubleTokens[0].Length)
					return value.ToString((prec > 1 ? "0." + new string('0', prec - 1) : "0") + "e+0", nfi);
				else
					return toFixed(nfi.NumberDecimalDigits - doubleTokens[0].Length);
			}
			else
			{
				if (nfi.NumberDecimalDigits < doubleTokens[0].Length)
					return value.ToString((prec > 1 ? "0." + new string('0', prec - 1) : "0") + "e+0", nfi);
				else
					return toFixed(nfi.NumberDecimalDigits - doubleTokens[0].Length);
			}
		}

		#endregion
		#region Script ScriptObject Overrides
		public override String getTypeName()
		{
			return "number";
		}

		public override Object getValue()
		{
			if ((flags & Flags.Constructor) != 0)
				return this;

			return ScriptConvert.toDoubleObject(value);
		}

		public override void setValue(Object o)
		{		
			if ((flags & Flags.Writable) == 0)
				throw new ScriptingRuntimeException(ValsaVio.Runtime.ErrorCode.TypeError);

			value = ScriptConvert.toDouble(o);
		}
		#endregion
		#region Script Host Overrides
		public override Object call(Object [] args)
		{
			if (args.Length == 0)
				return 0.0D;

			return ScriptConvert.toDoubleObject(args[0]);
		}

		public override Object construct(Object [] arg)
		{
			if (arg.Length == 0)
				return new ScriptDouble(0);

			return new ScriptDouble(ScriptConvert.toDouble(arg[0]));
		}

		protected override ScriptObject getConstructor()
		{
			return BuiltIns.getConstructor((Int32)Constructors.Double);			
		}
		#endregion
	}
}
