/*
 * Defines the HTTP request verbs and the request lifecycle states used by this network layer, each
 * base value marked with the ScriptExport attribute. Both enums add alias names that share the
 * numeric value of a base member.
 */
namespace ValsaVio.Client.Network
{
	#region HttpRequestMethod

	[ValsaVio.Runtime.Interop.ScriptExport]
	public enum HttpRequestMethod
	{
        [ValsaVio.Runtime.Interop.ScriptExport]
		UNKNOWN = 0,

        [ValsaVio.Runtime.Interop.ScriptExport]
		GET = 1,

        [ValsaVio.Runtime.Interop.ScriptExport]
		HEAD = 2,

        [ValsaVio.Runtime.Interop.ScriptExport]
		POST = 3,

        [ValsaVio.Runtime.Interop.ScriptExport]
		DELETE = 4,

		/// <summary>
		/// These aliases reuse existing values, so Invalid, NONE and UNKNOWN all compare equal to
		/// 0, and Get and Post equal GET and POST.
		/// </summary>
		Invalid = UNKNOWN,
		NONE = UNKNOWN,
		Get = GET,
		Post = POST
	}

	#endregion

	#region HttpRequestState

	[ValsaVio.Runtime.Interop.ScriptExport]
	public enum HttpRequestState
	{
        [ValsaVio.Runtime.Interop.ScriptExport]
		UNSENT = 0,

        [ValsaVio.Runtime.Interop.ScriptExport]
		STARTED = 1,

        [ValsaVio.Runtime.Interop.ScriptExport]
		COMPLETED = 2,

        [ValsaVio.Runtime.Interop.ScriptExport]
		FAILED = 3,

		/// <summary>
		/// WAITING (4) is the only base state without the ScriptExport attribute.
		/// </summary>
		WAITING = 4,

		/// <summary>
		/// Several naming schemes map onto the four exported states. For example, Opened and OPENED
		/// both equal STARTED (1), and DONE and COMPLETED_SUCCESS both equal COMPLETED (2).
		/// </summary>
		Unsent = UNSENT,
		Opened = STARTED,
		OPENED = STARTED,
		Completed = COMPLETED,
		DONE = COMPLETED,
		COMPLETED_SUCCESS = COMPLETED,
		Error = FAILED,
		ERROR = FAILED,
		COMPLETED_FAILED = FAILED
	}

	#endregion
}
