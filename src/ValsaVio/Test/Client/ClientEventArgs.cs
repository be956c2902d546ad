/*
 * Defines event-name constants and ClientEventArgs, an argument object carrying the event sender,
 * with the class and its sender field marked ScriptExport.
 */
using ValsaVio.Runtime.Interop;

namespace ValsaVio.Test.Client
{
	public sealed class EventName
	{
		public const string FormLoad = "FormLoad";
		public const string FormActivated = "FormActivated";
		/// <summary>
		/// Blocks creating instances.
		/// </summary>
		private EventName(){}
	}
}

namespace ValsaVio.Client
{
	[ScriptExport]
	public class ClientEventArgs
	{
		[ScriptExport]
		public object sender;
		public ClientEventArgs(object senderObj)
		{
			sender = senderObj;
		}

		
	}
}
