/*
 * Parses command-line tokens into a case-insensitive table of switches and their values, which the
 * indexer and ContainsArguement then query. Parse fills an instance only once; Empty is a shared
 * instance parsed with no tokens.
 */
using System;
using System.Collections.Specialized;

namespace ValsaVio.Client
{
	public sealed class CommandLine 
	{
	
		public CommandLine()
		{}
		/// <summary>
		/// Built on first read; Parse(null) leaves the table unset, so every lookup on this
		/// instance gives null or false.
		/// </summary>
		public static CommandLine Empty
		{
			get
			{
				if(null == _empty)
				{
					_empty = new CommandLine();
					_empty.Parse(null);
				}
				return _empty;
			}
		}
		/// <summary>
		/// Null when the switch is absent or nothing was parsed; an empty string for a switch given
		/// without a value.
		/// </summary>
		public string this[string arg]
		{
			get
			{
				string ret = null;
				if(null != _params)
					ret =(string)_params[arg];
				return ret;
			}
		}
		public bool ContainsArguement(string arg)
		{
			bool ret = false;
			if(null != _params)
				ret = _params.Contains(arg);
			return ret;
		}
		public void Parse(string[] args)
		{
			// Throws after a non-empty Parse; a null or empty Parse leaves the table unset, so a
			// later call still works.
			if( null != _params)
				throw new InvalidOperationException();
			
			
			if(null != args && 0 < args.Length)
			{
				_params = new ListDictionary(System.Collections.CaseInsensitiveComparer.Default);
				string currentArg = null;
				for(int k = 0; args.Length > k; k++)
				{
					// if we find a / or - then we need to start a new attribute run
					if('/' == args[k][0] || '-' == args[k][0])
					{
						// Drops the leading '/' or '-'; tokens before the first switch are
						// skipped. Names are stored in upper case, and a repeated name makes Add
						// throw.
						currentArg = args[k].Substring(1);
						int index = currentArg.IndexOf(':');	
						if(-1 != index)
						{
							_params.Add(currentArg.Substring(0,index).ToUpper(), currentArg.Substring(index+1));
							currentArg = currentArg.Substring(0,index);
						}
						else
							_params.Add(currentArg.ToUpper(), string.Empty);
					}
					else if(null != currentArg)
					{
						// append the current arg to the current parameter
						string val = _params[currentArg] + " " +  args[k];
						// Example: "-msg:hello", "big", "world" stores MSG = "hello big world";
						// Trim drops the leading space when the switch had no value.
						_params[currentArg] = val.Trim();						
					}
				}
			}
		}
		private ListDictionary _params;
		static CommandLine _empty;

	}
}
