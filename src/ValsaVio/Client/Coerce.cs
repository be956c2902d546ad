/*
 * Converts a boxed value to int or long: Int16, Int32 and Int64 values go through Convert, and
 * anything else is turned into text with ToString and then parsed.
 */
namespace ValsaVio.Client
{
	using System;
	
	public class Coerce
	{
		public static int ToInt(object o)
		{
			// A null argument fails here at GetType. Text that isn't an integer makes Parse throw,
			// as does "3.5" from a boxed double.
			switch(o.GetType().Name.ToLower()) 
			{
				case "int16":
				case "int32":
				case "int64":
				{
					return Convert.ToInt32(o);
				}
				case "string":
				default:
				{
					string s = o.ToString();
					return Int32.Parse(s);
				}
			}
		}

		public static long ToLong(object o)
		{
			switch(o.GetType().Name.ToLower()) 
			{
				case "int16":
				case "int32":
				case "int64":
				{
					return Convert.ToInt64(o);
				}
				case "string":
				default:
				{
					string s = o.ToString();
					return Int64.Parse(s);
				}
			}
		}
	}
}
