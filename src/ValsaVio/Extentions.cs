/*
 * Three collection subclasses override ToString to print one bracketed line per entry, index or
 * key first, then the value. ZZMemoryStream copies a readable stream, or writes a string, into
 * memory and rewinds to position 0 so reading starts at the beginning; CopyStream moves bytes in
 * 1024-byte chunks until Read returns 0.
 */
using System;
using System.Collections;
using System.Text;
using System.IO;

namespace ValsaVio
{
	public class WrappedArrayList : ArrayList
	{
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < this.Count; i++)
			{
				object o = this[i];
				// A null element makes o.ToString() throw.
				sb.Append(String.Format("[{0} : {1}]\n", i, o.ToString()));
			}
			return sb.ToString();
		}
	}
	 
	public class WrappedQueue : Queue
	{
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			object[] items = this.ToArray();
			for (int i = 0; i < items.Length; i++)
			{
				object o = items.GetValue(i);
				sb.Append(String.Format("[{0} : {1}]\n", i, o.ToString()));
			}
			return sb.ToString();
		}
	}

	public class WrappedHashtable : Hashtable
	{
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			// Hashtable enumerates its keys in no defined order.
			foreach (object o in this.Keys)
			{
				sb.Append(String.Format("[{0} : {1}]\n", o.ToString(), this[o].ToString()));
			}
			return sb.ToString();
		}
	}
	
	public class ZZMemoryStream : MemoryStream
	{	
		public ZZMemoryStream(Stream s, bool closeAfterReading)
		{
			Diagnostics.CONSTRAINT.REQUIRE(s.CanRead,
				"ValsaVioMemoryStream must be used with a readable stream");
			
			CopyStream(s, this);
			// Copying leaves Position at the end; without this rewind the first read would return
			// nothing.
			this.Position = 0;
			
			if (closeAfterReading)
			{
				s.Close();
			}
		}
		
		public ZZMemoryStream(Stream s) : this(s, false) { }

		public ZZMemoryStream(string s)
		{
			// The writer is never closed, because closing it would close this stream as well.
			StreamWriter sw = new StreamWriter(this);
			sw.Write(s);
			sw.Flush();
			this.Position = 0;
		}
		
		public void WriteToStream(Stream output)
		{
			// Copies from the current Position onward, so rewind first to write the whole buffer.
			CopyStream(this, output);
		}
		
		public static void CopyStream(Stream input, Stream output)
		{
			byte[] b = new byte[1024];
			int numRead;
			while((numRead = input.Read(b, 0, 1024)) > 0)
			{
				output.Write(b, 0, numRead);
			}
		}		
	}
}
