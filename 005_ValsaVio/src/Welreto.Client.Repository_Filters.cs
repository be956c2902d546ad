using ValsaVio.Client;
using ICSharpCode.SharpZipLib.Checksums;
using ICSharpCode.SharpZipLib.Zip;

internal class RepositoryFilters
{
  /// <summary>
  /// Static and never initialized here, so it stays null until assigned.
  /// </summary>
  internal static System.Collections.Hashtable Table;
}
