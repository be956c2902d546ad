/*
 * Exception types whose base text comes from an ExceptionInfo attribute on the class.
 * ValsaVioException reads the attribute in its constructor, each subclass puts its own description
 * in front of that text, and Message appends the inner exception's text after it.
 */
using System;

namespace ValsaVio.Diagnostics
{
	/// <summary>
	/// Holds the base message text of an exception class; ValsaVioException reads it in its
	/// constructor.
	/// </summary>
	[System.AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
	public class ExceptionInfo : System.Attribute
	{
		protected string _message;

		public ExceptionInfo(string msg)
		{
			Message = msg;
		}
		public string Message
		{
			get
			{
				return  _message;
			}
			set
			{
				_message = value;
			}
		}
		
	}

	[ExceptionInfo("General Exception: {0}")]
	public class ValsaVioException : System.ApplicationException
	{
		/// <summary>
		/// The attribute found on the runtime type.
		/// </summary>
		public ExceptionInfo ExceptionInformation;
		protected string _message;
		public override string Message
		
		{
			get
			{
				return FormatMessage(_message);
			}
		}
		public ValsaVioException(Exception inner) : base("", inner)
		{
			// Looks on the actual runtime type with inherited attributes included, so a subclass
			// without its own attribute gets "General Exception: {0}".
			ExceptionInfo ex = (Attribute.GetCustomAttribute(this.GetType(), typeof(ExceptionInfo)) as ExceptionInfo);
			ExceptionInformation = ex;
			_message = ex.Message;
		}

		protected virtual string FormatMessage(string description)
		{
			// The stored text is used as is, with no placeholder filled in, followed by a newline
			// and then the inner exception's ToString or nothing.
			return  description + "\n" + ((null != InnerException) ? InnerException.ToString() : "");
		}

			
	}

	[ExceptionInfo("FAILURE")]
	public class ValsaVioFailureException : ValsaVioException
	{
		
		public ValsaVioFailureException(Exception inner, string failureDescription) : base(inner)
		{
			_message =  failureDescription + "\n" + _message;
		}
		public ValsaVioFailureException(string failureDescription) : base(null) 
		{
			// Example: ValsaVioFailureException("FAILURE: x") stores "FAILURE: x\nFAILURE", and
			// Message gives "FAILURE: x\nFAILURE\n".
			_message =  failureDescription + "\n" + _message;
		}
		
	}
	[ExceptionInfo("WARNING")]
	public class ValsaVioNonFatalException : ValsaVioException
	{
		public ValsaVioNonFatalException(Exception inner, string failureDescription) : base(inner)
		{
			_message =  failureDescription + "\n" + _message;
		}
		public ValsaVioNonFatalException(string failureDescription) : base(null) 
		{
			_message =  failureDescription + "\n" + _message;
		}
	}
	[ExceptionInfo("NOTIMPLEMENTED")]
	public class ValsaVioNotImplementedException : ValsaVioException
	{
		
		public ValsaVioNotImplementedException(string failureDescription) : base(null) 
		{
			_message =  failureDescription + "\n" + _message;
		}
	}

	[ExceptionInfo("Invalid Configuration")]
	public class InvalidConfigurationException : ValsaVioException
	{
		/// <summary>
		/// Keeps "Invalid Configuration" as its text, with the inner exception after it.
		/// </summary>
		public InvalidConfigurationException(Exception inner): base(inner)
		{}
	}

}
