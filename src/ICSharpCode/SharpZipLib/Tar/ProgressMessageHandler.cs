using System;

namespace ICSharpCode.SharpZipLib.Tar
{
	/// <summary>
	/// Delegate invoked during processing of Tar files to indicate progress messages
	/// </summary>
	/// <param name="archive">The <see cref="TarArchive"/> that contains the entry, file or directory.</param>
	/// <param name="entry">The <see cref="TarEntry"/> containing details of the current entry, file or directory.</param>
	/// <param name="message">The message being reported.</param>
	public delegate void ProgressMessageHandler(TarArchive archive, TarEntry entry, string message);
}
