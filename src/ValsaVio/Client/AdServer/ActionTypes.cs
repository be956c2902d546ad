/*
 * Holds action-type strings as shared read-only fields, one per kind of action.
 */
namespace ValsaVio.Client.AdServer
{
	public class ActionTypes
	{
		public static readonly string BROWSER  = "http";
		public static readonly string EMAIL = "mailto";
		public static readonly string PHONE = "phone";
		public static readonly string TILE = "tile";
	}
}
