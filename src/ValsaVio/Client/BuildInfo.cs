/*
 * Exposes a fixed, human-readable build description for the client as a compile-time constant.
 */
namespace ValsaVio.Client
{
	public class BuildInfo
	{
		public const string description = "Welreto for Windows Mobile: Built on 08/19/2008 17:39:00 from buildhost_2008Aug07";
	}
}
