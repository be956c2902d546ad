/*
 * Copies every file under a source folder into the same relative place under a target folder.
 * RecursiveCopy first collects all file paths into the static _dirList, then maps each one to the
 * target and copies it, creating directories on the way.
 */
using System;
using System.IO;
using System.Collections;


namespace ValsaVio
{
	public class DirectoryManager
	{
		/// <summary>
		/// Static, so a value set by the instance overload stays in force for later copies.
		/// </summary>
		private static bool _overwriteMode= true;		
		private static ArrayList _dirList;

		public static void RecursiveCopy(string pathFrom, string pathTo)
		{
			// Shared by all calls and reset at the start of each one.
			_dirList = new ArrayList();

			//List files from source folder
			BuildFileListWithFiles(pathFrom);
			if (_dirList != null)
			{
				foreach (string currentDir in _dirList)
				{
					try
					{
						// Add Folders off...
						String tmpPath=pathTo + currentDir.Substring(pathFrom.Length);
						CreateDirIfNotExist(Path.GetDirectoryName(tmpPath));
						// An IOException skips this file and the loop goes on with the next.
						File.Copy(currentDir, tmpPath, _overwriteMode);
					}
					catch(IOException)
					{
						// this will get thrown for the directories we create.
					 }
				}
			}
		}
		public void RecursiveCopy(string pathFrom, string pathTo, bool overWrite)
		{
			if ( null == pathFrom )
				throw new ArgumentNullException("pathFrom");
			_overwriteMode = overWrite;
			RecursiveCopy(pathFrom, pathTo);
		}
		
		static private void CreateDirIfNotExist(string path)
		{
		    if (!Directory.Exists(path))
		    {
			    Directory.CreateDirectory(path);
		    }
		}
		
		//Recursive call (i.e. Recursive Directory Traversal to build up Directories)
		static private void BuildFileListWithFiles(string rootDir)
		{
			if ( null == rootDir )
				return;
			String[] fileList;
			// A folder's files are listed before its subfolders are walked, depth first.
			fileList = Directory.GetFiles(rootDir);
			_dirList.AddRange(fileList);
				
			String[] dirList;
			dirList = Directory.GetDirectories(rootDir);
			foreach (string currentDir in dirList)
				BuildFileListWithFiles(currentDir);
		}
		
	}
}
