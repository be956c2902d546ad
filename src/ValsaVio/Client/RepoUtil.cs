namespace ValsaVio.Client
{
	using System;
	using System.Collections;
	using System.Collections.Specialized;

	/// <summary>
	/// Helpers for the repository (store) classes.
	/// </summary>
	public class RepoUtil
	{
		/// <summary>
		/// Collapses doubled backslashes, keeping a leading "\\" of a UNC path.
		/// </summary>
		public static string PrettyUncPath(string path)
		{
			if (path == null)
				return null;
			bool unc = path.StartsWith(@"\\");
			string rest = unc ? path.Substring(2) : path;
			while (rest.IndexOf(@"\\") != -1)
				rest = rest.Replace(@"\\", @"\");
			return unc ? @"\\" + rest : rest;
		}

		/// <summary>
		/// Copies the table; with deep set, values that are ICloneable (delegate wrapper chains)
		/// are cloned too.
		/// </summary>
		public static HybridDictionary CloneHybridDictionary(HybridDictionary source, bool deep)
		{
			HybridDictionary copy = new HybridDictionary();
			foreach (DictionaryEntry de in source)
			{
				ICloneable value = de.Value as ICloneable;
				copy[de.Key] = (deep && value != null) ? value.Clone() : de.Value;
			}
			return copy;
		}
	}
}
