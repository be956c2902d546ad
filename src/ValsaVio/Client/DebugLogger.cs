/*
 * Appends each message to a debug file, opening and closing the file on every call. If a write
 * fails, the message is queued and written ahead of the next message that gets through.
 */
namespace ValsaVio.Client
{
	/// <summary>
	/// Summary description for DebugLogger.
	/// </summary>
	using System.IO;
	using System.Collections;

	public class DebugLogger : AbstractLogger
	{
		/// <summary>
		/// This queue is static, so messages left over by any instance are written by the next
		/// successful Log call of any instance.
		/// </summary>
		private static readonly Queue _messages = new Queue ();
		private System.IO.TextWriter _writer = null;
		private readonly string path = @"debug.welreto.log";
		private readonly object _lock_object = new object ();

		public DebugLogger()
		{
		}

		override public void Log(string message)
		{
			lock(_lock_object)
			{
				try 
				{
					_writer = new StreamWriter(path,true);
					while (_messages.Count > 0)
						_writer.WriteLine(  _messages.Dequeue() as string );

					_writer.WriteLine(message);
					_writer.Flush();
					_writer.Close();
				}
				catch 
				{
					_messages.Enqueue(message);
				}
			}
		}
	}
}
