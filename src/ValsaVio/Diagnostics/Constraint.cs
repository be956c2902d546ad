using System;
namespace ValsaVio.Diagnostics
{
	public class CONSTRAINT
	{
		/// <summary>
		/// LOG.WARN returns normally, so the contract exception built here is the one thrown.
		/// </summary>
		public static void REQUIRE(bool condition, string message)
		{
			if(!condition)
			{
				string msg = "REQUIREMENT not Met: " + message;
				Exception inner = new ProgrammingContractViolationException(msg);					
				LOG.WARN(inner, msg);
				throw inner;
			}
		}
		/// <summary>
		/// LOG.FAIL throws a ValsaVioFailureException wrapping e, so that exception, not e, reaches
		/// the caller.
		/// </summary>
		public static void ENSURE(bool condition, string message, Exception e)
		{
			if(!condition)
			{
				string msg = "ENSURANCE Not Held: " + message;
				Exception inner = new ProgrammingContractViolationException(msg);					
				LOG.FAIL(e, msg);
				throw e;	
			}
		}
		public static void ENSURE(bool condition, string message)
		{
			if(!condition)
			{
				string msg = "ENSURANCE Not Held: " + message;
				Exception inner = new ProgrammingContractViolationException(msg);
				// The caller receives LOG.FAIL's failure exception, with the contract exception
				// built here as its inner exception.
				LOG.FAIL(inner, msg);
				throw inner;	
			}
		}
		public static void ENSURE(bool condition, Exception e)
		{
			if(!condition)
			{
				string msg = "ENSURANCE Not Held.";
				Exception inner = new ProgrammingContractViolationException(e, msg);
				LOG.FAIL(e, msg);
				throw e;	
			}
		}
		public static void FAIL(string message)
		{
			FAIL(null, message);
		}
		/// <summary>
		/// Throws only when the condition is false.
		/// </summary>
		public static void FAIL(bool condition, string message)
		{
			if(!condition)
				FAIL(null,message);
		}
		public static void FAIL(Exception inner, string message)
		{
			string msg = "FAILURE: " + message;	
			Exception exception = new ValsaVioFailureException(inner, msg);
			LOG.FAIL(inner, msg);
			// The exception raised comes from LOG.FAIL and wraps inner, which may be null.
			throw inner;
		}
		public static void WARN(string message)
		{
			// Passes false, so this overload always throws.
			WARN(false, message);
		}
		public static void WARN(bool condition, string message)
		{
			if(!condition)
				WARN(null, message); 
		}
		/// <summary>
		/// Always throws ValsaVioNonFatalException with the prefixed message. inner goes only to the
		/// loggers and is not attached.
		/// </summary>
		public static void WARN(Exception inner, string message)
		{
			string msg = "WARNING: " + message;
			Exception exception = new ValsaVioNonFatalException(msg);
			LOG.WARN(inner, msg);
			throw exception;
				
		}
		public static void TODO()
		{
			TODO(null); 
		}
		public static void TODO(string message)
		{
			// A null message leaves only the prefix; LOG.FAIL then raises a
			// ValsaVioFailureException with it.
			string msg = "NOT IMPLEMENTED: " + ((null !=message) ? message : "");
			Exception exception = new ValsaVioNotImplementedException(msg);
			LOG.FAIL( null, msg); 
			throw exception;
		}
		
		
	}
	/// <summary>
	/// Plain exception type for broken contracts; it adds no members.
	/// </summary>
	public class ProgrammingContractViolationException : Exception
	{
		public ProgrammingContractViolationException()
		{
			
		}
		public ProgrammingContractViolationException(string message) : base(message)
		{
		}
		public ProgrammingContractViolationException(Exception e, string message) : base(message, e)
		{
		}
		
	}
}
// END NAMESPACE VALSAVIO
