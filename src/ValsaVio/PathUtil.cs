/*
 * String and path helpers: ASCII string-to-stream conversion, trailing-separator normalization,
 * splitting at the first '/', and writing a stream or string to a file.
 */
using System;
using System.IO;
using System.Text;

namespace ValsaVio
{
	public class PathUtil
	{
		public static MemoryStream StringAsStream(string s)
		{
			// Characters outside ASCII become '?'; stringAsStream does the same.
			byte[] bytes = ASCIIEncoding.ASCII.GetBytes(s);
			MemoryStream buffer = new MemoryStream(bytes);
			return buffer;
		}
		public static string  NormalizeFilepath(string s, bool fReplaceEnvironmentVariables)
		{
			// Example: " C:\data " becomes "C:\data\". s must not be null.
			s = s.Trim();
			
			if(!s.EndsWith("\\"))
				 s += "\\";
			return s;
		}
		public static string Split(string key, out string remainder)
		{
			// Example: "a/b/c" returns "a" with remainder "b/c"; "a" returns "a" with null; "a/"
			// gives an empty remainder.
			int index = key.IndexOf('/');

			if (-1 ==  index )
			{
				remainder = null;
				return key;
			}
			else
			{
				remainder = key.Substring(index +1 , key.Length - index -1);
				return key.Substring(0, index);
			}
		}
		public static string NormalizeUrl(string s, bool fReplaceEnvironmentVariables)
		{
			// Null passes through unchanged.
			if( null == s)
				return s;
			s = s.Trim();
			if(!s.EndsWith("/"))
				s += "/";
			return s;
		}

		public static void WriteStringToFile(string  s, string path)
		{
			PathUtil.WriteStreamToFile(stringAsStream(s), path);
		}

		public static MemoryStream stringAsStream(string s)
		{
			byte[] bytes = ASCIIEncoding.ASCII.GetBytes(s);
			MemoryStream buffer = new MemoryStream(bytes);
			return buffer;
		}
		
		public static void WriteStreamToFile(Stream s, string filePath)
		{
			FileInfo fileInfo = new FileInfo(filePath);

			// Ensure path exists
			if(false ==  fileInfo.Directory.Exists)
				fileInfo.Directory.Create();
				
			// FileMode.Create empties any existing file.
			FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
			byte[] bytes = new byte[1024];
			int bytesRead;
			do
			{
				// Reads from the stream's current position in 1 KB blocks until Read returns 0;
				// the source stream is left open.
				bytesRead = s.Read(bytes, 0, bytes.Length);	
				if(bytesRead > 0)
					fs.Write(bytes, 0, bytesRead);	
			}while(bytesRead >0 );
			fs.Close();
		}
	}
}
