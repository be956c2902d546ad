namespace ValsaVio.Runtime
{
	/// <summary>
	/// Error codes the script object model raises; the values are those of
	/// ScriptingRuntimeException.Code, so the exception text matches.
	/// </summary>
	public static class ErrorCode
	{
		public const int TypeError				= 0x15;
		public const int InvalidSortArgument	= 0x16;
		public const int Disabled				= 0x1A;
	}
}
