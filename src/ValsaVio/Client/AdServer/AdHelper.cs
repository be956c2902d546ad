/*
 * Gives an enum value's text with plain ToString, which yields its member name.
 */
using System;
using System.Resources;

namespace ValsaVio.Client.AdServer
{
    public class AdHelper
    {
  

        public static string GetDescription(Enum value)
        {
            return value.ToString();
        }
    }
}
