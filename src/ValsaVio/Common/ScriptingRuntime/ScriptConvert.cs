using System;
using System.Globalization;
using ValsaVio.Common.ScriptingRuntime.ObjectModel;

namespace ValsaVio.Common.ScriptingRuntime
{
	/// <summary>
	/// Loose conversions from script values to native types; unwrap ScriptObject first, and null,
	/// unknown or unparsable input gives 0, false or "null" instead of throwing.
	/// </summary>
	public class ScriptConvert
	{
		//How The previous to*type* methods worked:
		//We just called a different overload of toString or toInt or to* depending
		//on the passed value. C# picks the overload method for us at compile time
		//JScript however, is not strongly typed and everything is treated as an Object or as a ScriptObject
		//So, for the ToString method, we need to just see if the object is a string and return it by itself

		//However we don't have any way of differentiating between toString(ScriptObject) because the
		//source code equivalent is the same: toString(obj)
		//so the only actual way of telling the types of the source code apart was to look at the type of
		//what was actually being converted. In JScript however, ALL of the types are just basically objects

		//So, to try to fix this hideousness, I made an extra check to see if we were converting a ScriptObject
		//object if so, we just get at the value inside. If not, then we treat it as a native type and we put the
		//value directly into the toString or toInt or to*method




		//! --------------ToString math conversion
		//We need to check and send scriptObjects to the appropriate version of toString
		//Anything else needs the regular version of toString
		public static string toString(object v)
		{
			// Unwrapping first lets a wrapped null or bool get the same text as a plain one.
			if (v is ScriptObject)
				v = (v as ScriptObject).getValue();

			if (v == null)
				return "null";
			else if (v is bool)
				return ((bool)v == true) ? "true" : "false";
			else
				return v.ToString();
		}

		public static string toString(int v)
		{
			return v.ToString();
		}

		public static string toString(long v)
		{
			return v.ToString();
		}

		public static string toString(float v)
		{
			return v.ToString();
		}

		public static string toString(double v)
		{
			return v.ToString();
		}

		public static string toString(bool v)
		{
			return (v ? "true" : "false");
		}



		//! --------------IntegerObject math conversion
		public static Int32 toIntegerObject(object v)
		{
			return ScriptConvert.toInt(v);
		}

		public static Int32 toIntegerObject(string v, int radix)
		{
			return ScriptConvert.toInt(v, radix);
		}

		public static Int32 toIntegerObject(int v)
		{
			return v;
		}

		public static Int32 toIntegerObject(long v)
		{
			// Casts from long, float and double truncate toward zero; out-of-range values are not
			// checked.
			return (int)v;
		}

		public static Int32 toIntegerObject(float v)
		{
			return (int)v;
		}

		public static Int32 toIntegerObject(double v)
		{
			return (int)v;
		}

		public static Int32 toIntegerObject(bool v)
		{
			return v ? 1 : 0;
		}

		//! --------------LongObject math conversion
		public static long toLongObject(object v)
		{
			return ScriptConvert.toLong(v);
		}

		public static Int64 toLongObject(string v, int radix)
		{
			return ScriptConvert.toLong(v, radix);
		}

		public static long toLongObject(int v)
		{
			return v;
		}

		public static long toLongObject(long v)
		{
			return v;
		}

		public static long toLongObject(float v)
		{
			return (long)v;
		}

		public static long toLongObject(double v)
		{
			return (long)v;
		}

		public static long toLongObject(bool v)
		{
			return v ? 1 : 0;
		}



		//! --------------FloatObject math conversion
		public static float toSingleObject(object v)
		{
			return (float)ScriptConvert.toSingle(v);
		}

		public static float toSingleObject(int v)
		{
			return (float)(double)v;
		}

		public static float toSingleObject(long v)
		{
			return (float)(double)v;
		}

		public static float toSingleObject(float v)
		{
			return (float)(double)v;
		}

		public static float toSingleObject(double v)
		{
			return (float)v;
		}

		public static float toFloatObject(bool v)
		{
			return (float)((v) ? 1 : 0);
		}


		//! --------------DoubleObject math conversion
		public static Double toDoubleObject(object v)
		{
			return (double)ScriptConvert.toDouble(v);
		}

		public static Double toDoubleObject(int v)
		{
			return (double)(double)v;
		}

		public static Double toDoubleObject(long v)
		{
			return (double)(double)v;
		}

		public static Double toDoubleObject(float v)
		{
			return (double)(double)v;
		}

		public static Double toDoubleObject(double v)
		{
			return (double)v;
		}

		public static Double toDoubleObject(bool v)
		{
			return (double)((v) ? 1 : 0);
		}


		//! --------------BooleanObject math conversion
		public static Boolean toBooleanObject(object v)
		{
			return ScriptConvert.toBoolean(v);
		}

		public static Boolean toBooleanObject(int v)
		{
			return v != 0;
		}

		public static Boolean toBooleanObject(long v)
		{
			return v != 0;
		}

		public static Boolean toBooleanObject(float v)
		{
			return v != 0;
		}

		public static Boolean toBooleanObject(double v)
		{
			return v != 0;
		}

		public static Boolean toBooleanObject(bool v)
		{
			return v;
		}



		//! --------------toInt math conversion
		public static int toInt(object v)
		{
			if (v is ScriptObject)
				v = (v as ScriptObject).getValue();

			if (v == null)
				return 0;
			else if (v is string)
				return toInt((string)v, 10);
			else if (v is int)
				return (int)v;
			else if (v is long)
				return (int)((long)v);
			else if (v is float)
				return (int)((float)((float)v));
			else if (v is double)
				return (int)((double)((double)v));
			else if (v is bool)
				return ((bool)v == true) ? 1 : 0;
			else if (v is System.IConvertible)
			{
				try
				{
					// Other convertible types go through Convert; any failure, including overflow,
					// gives 0.
					return System.Convert.ToInt32(v);
				}
				catch (System.Exception)
				{
					return 0;
				}
			}
			else
				return 0;		// Unknown or undefined value.
		}

		/// <summary>
		/// Only radix 16 is special; every other radix parses as decimal. Hex input takes no "0x"
		/// prefix. Only FormatException is caught, so an out-of-range string throws
		/// OverflowException.
		/// </summary>
		public static int toInt(string v, int radix)
		{

			if (v == null)
				return 0;
			try
			{
				if (radix == 16)
					return int.Parse(v, NumberStyles.HexNumber);
				else
					return int.Parse(v, NumberStyles.Integer);
			}
			catch (System.FormatException)
			{
				return 0;
			}
		}

		public static int toInt(int v)
		{
			return v;
		}

		public static int toInt(long v)
		{
			return (int)v;
		}

		public static int toInt(float v)
		{
			return (int)v;
		}

		public static int toInt(double v)
		{
			return (int)v;
		}

		public static int toInt(bool v)
		{
			return v ? 1 : 0;
		}



		//! --------------toLong math conversion
		public static long toLong(object v)
		{
			if (v is ScriptObject)
				v = (v as ScriptObject).getValue();

			if (v == null)
				return 0;
			else if (v is string)
				return ScriptConvert.toLong((string)v, 10);
			else if (v is int)
				return (int)v;
			else if (v is long)
				return (long)v;
			else if (v is float)
				return (long)((float)v);
			else if (v is double)
				return (long)((double)v);
			else if (v is bool)
				return ((bool)v == true) ? 1 : 0;
			else if (v is System.IConvertible)
			{
				try
				{
					return System.Convert.ToInt64(v);
				}
				catch (Exception)
				{
					return 0;
				}
			}
			else
				return 0;		// Unknown or undefined value.		
		}

		/// <summary>
		/// Same radix rule as toInt: only 16 is hex, and overflow is not caught.
		/// </summary>
		public static long toLong(string v, int radix)
		{

			if (v == null)
				return 0;
			try
			{
				if (radix == 16)
					return Int64.Parse(v, NumberStyles.HexNumber);
				else
					return Int64.Parse(v, NumberStyles.Integer);
			}
			catch (System.FormatException)
			{
				return 0;
			}
		}

		public static long toLong(int v)
		{
			return v;
		}

		public static long toLong(long v)
		{
			return v;
		}

		public static long toLong(float v)
		{
			return (long)v;
		}

		public static long toLong(double v)
		{
			return (long)v;
		}

		public static long toLong(bool v)
		{
			return v ? 1 : 0;
		}


		//! --------------toSingle math conversion
		public static float toSingle(object v)
		{
			return (float)ScriptConvert.toDouble(v);
		}

		public static float toSingle(int v)
		{
			return (float) v;
		}

		public static float toSingle(long v)
		{
			return (float) v;
		}

		public static float toSingle(float v)
		{
			return (float) v;
		}

		public static float toSingle(double v)
		{
			return (float) v;
		}

		public static float toSingle(bool v)
		{
			return v ? 1 : 0;
		}


		//! --------------toDouble math conversion
		public static double toDouble(object v)
		{
			if (v is ScriptObject)
				v = (v as ScriptObject).getValue();

			if (v == null)
				return 0;
			else if (v is string)
				return ScriptConvert.toDouble((string)v);
			else if (v is int)
				return (int)v;
			else if (v is long)
				return (long)v;
			else if (v is float)
				return (float)v;
			else if (v is double)
				return (double)v;
			else if (v is bool)
				return ((bool)v == true) ? 1 : 0;
			else if (v is System.IConvertible)
			{
				try
				{
					return System.Convert.ToDouble(v);
				}
				catch (System.Exception)
				{
					return 0;
				}
			}
			else
				return 0;		// Unknown or undefined value.
		}

		public static double toDouble(string v)
		{

			if (v == null)
				return 0;
			try
			{
				// Parses with the current culture, so the decimal separator depends on device
				// settings; overflow is not caught.
				return double.Parse(v.Trim());
			}
			catch (System.FormatException)
			{
				return 0;	// Internal error.
			}
		}

		public static double toDouble(int v)
		{
			return v;
		}

		public static double toDouble(long v)
		{
			return v;
		}

		public static double toDouble(float v)
		{
			return v;
		}

		public static double toDouble(double v)
		{
			return v;
		}

		public static double toDouble(bool v)
		{
			return v ? 1 : 0;
		}



		//! --------------toBoolean math conversion
		public static bool toBoolean(object v)
		{
			if (v is ScriptObject)
				v = (v as ScriptObject).getValue();
			if (v == null)
				return false;
			else if (v is string) //a js string is true if its length > 0, it is false if the length == 0 (or has no length :-) 
				return ((string)v).Equals("") == false;
			else if (v is int)  //a js int is true if it is not 0
				return (int)v != 0;
			else if (v is long)  //a js long is true if it is not 0
				return (long)v != 0;
			else if (v is float)  //a js float is true if it is not 0
				return (float)v != 0;
			else if (v is double)  //a js double is true if it's not 0
				return (double)v != 0;
			else if (v is bool)  //a js boolean is true already
				return (bool)v;
			else if (v is System.IConvertible)
			{
				try
				{
					// Other convertible types use Convert.ToBoolean, so a string-like value is not
					// reached here; failures give false.
					return System.Convert.ToBoolean(v);
				}
				catch (System.Exception)
				{
					return false;
				}
			}
			else
				return false;		// Unknown or undefined value.
		}

		public static bool toBoolean(int v)
		{
			return v != 0;
		}

		public static bool toBoolean(long v)
		{
			return v != 0;
		}

		public static bool toBoolean(float v)
		{
			return v != 0;
		}

		public static bool toBoolean(double v)
		{
			return v != 0;
		}

		public static bool toBoolean(bool v)
		{
			return v;
		}
	}
}
