/*
 * Exposes one static Hashtable shared by all code in the assembly.
 */
using ValsaVio.Client;

internal class RepositoryFilters
{
  /// <summary>
  /// Starts null, so code must assign it before reading or adding entries.
  /// </summary>
  internal static System.Collections.Hashtable Table;
}
