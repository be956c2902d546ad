/*
 * Holds fixed name, domain and URI strings for one ad server in a nested class, as compile-time
 * constants.
 */
namespace ValsaVio.Client.AdServer

{
	public class Constants 
	{
		public Constants ()
		{
		}		
		
		public class Welreto
		{
			public const string NAME        = "welreto";
			public const string DOMAIN_NAME = "www.welreto.com";
			public const string URI = "http://www.welreto.com";
		}
		
	}
}
