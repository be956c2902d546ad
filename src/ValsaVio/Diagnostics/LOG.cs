/*
 * Sends log messages to each registered ILogStuff logger, in registration order, while a logger
 * list exists and logging is on. Initialize creates the list and must come before AddLogger or
 * RemoveLogger. Terminate drops it, after which the log calls do nothing until Initialize runs
 * again.
 */
using System;
using System.Collections;

namespace ValsaVio.Diagnostics
{
	
	public class LOG
	{
		// Global Logger Object;
		static ArrayList _loggers;
		static bool _enableLog = true;
	
		public static void FAIL(Exception inner, string  message)
		{
			if(null !=_loggers && _enableLog)
			{
				foreach(ILogStuff logger in _loggers)
				logger.Fail(inner, message);	
			}
			// Always ends by throwing a ValsaVioFailureException with inner and message, even with
			// no logger registered.
			throw new ValsaVioFailureException(inner, message);
			
		}
		public static void WARN(Exception inner, string message)
		{
			if(null !=_loggers && _enableLog)
			{
				foreach(ILogStuff logger in _loggers)
				logger.Warn(inner, message);	
			}
		}

		public static void INFO(Exception inner, string message)
		{
			if(null !=_loggers && _enableLog)
			{
				foreach(ILogStuff logger in _loggers)
				logger.Info(inner, message);	
			}			
		}
		public static void INFO(string message)
		{
			if(null !=_loggers && _enableLog)
			{
				foreach(ILogStuff logger in _loggers)
				logger.Info(null, message);	
			}
		}
		public static void FORCE_INFO(string message)
		{
			// Logs even when logging is off, then restores the previous setting.
			bool tempEnable = _enableLog;
			_enableLog = true;
			INFO(message);
			_enableLog = tempEnable;
		}
		public static void DEBUG(string message)
		{
			// Goes to the loggers' Info channel, as INFO does.
			if(null !=_loggers && _enableLog)
			{
				foreach(ILogStuff logger in _loggers)
				logger.Info(null, message);	
			}
		}

		public static void Initialize(ILogStuff logger)
		{
			// A second call without Terminate fails through REQUIRE, which warns the existing
			// loggers and throws.
			CONSTRAINT.REQUIRE(null == _loggers, "LOG.Init called twice.");
			_loggers = new ArrayList();
			AddLogger(logger);	
		}
		public static void AddLogger( ILogStuff logger )
		{
			_loggers.Add(logger);
		}
		public static void RemoveLogger( ILogStuff logger )
		{
			_loggers.Remove(logger);
		}
		public static void Terminate()
		{
			CONSTRAINT.REQUIRE(null != _loggers, "LOG.Terminate called when not initalized.");
			_loggers = null; 
		}
		
		
			
	}
}
