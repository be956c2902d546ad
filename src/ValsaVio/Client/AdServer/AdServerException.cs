/*
 * Carries only a message, as when AdManager is used before Init.
 */
using System;

namespace ValsaVio.Client.AdServer
{
    public class AdServerException : Exception
    {
		public AdServerException(string error):base(error)
		{}
    }

	
}
