/*
 * Carries a numeric error code from the scripting runtime, with optional integer data, an object
 * and an ExceptionState, and builds the exception message from that code. The private ToString
 * turns a code into text, and each constructor puts that text before its detail, so BadOpcode with
 * data 42 gives "bad opcode: 0x2A". Wrapping an existing exception with a state copies its code,
 * data, obj and message into a new instance.
 */
using System;
using ValsaVio.Common.ScriptingRuntime.ObjectModel;

namespace ValsaVio.Common.ScriptingRuntime
{
	public class ScriptingRuntimeException: Exception
	{
		/// <summary>
		/// Error codes as plain int constants numbered 0x00 to 0x1B; the constructors and the
		/// private ToString take these values, and any other int falls through to its decimal form.
		/// </summary>
		public class Code
		{
			public const int Message                = 0x00;
			public const int Exception              = 0x01;
			public const int NoBytecode				= 0x02;
			public const int NotReady               = 0x03;
			public const int NotExecuting           = 0x04;
			public const int BadOpcode              = 0x05;
			public const int UnimplementedOpcode    = 0x06;
			public const int UnimplementedBuiltIn   = 0x07;
			public const int UnimplementedFunction  = 0x08;
			public const int NonExecOpcode          = 0x09;
			public const int StackOverflow          = 0x0A;
			public const int InternalError          = 0x0B;
			public const int unused_0x0C            = 0x0C;
			public const int StackLeak              = 0x0D;
			public const int Breakpoint             = 0x0E;
			public const int ScriptException        = 0x0F;
			public const int VersionError           = 0x10;
			public const int Undefined              = 0x11;
			public const int UndefinedFunction      = 0x12;
			public const int NotAFunction           = 0x13;
			public const int ReadOnly               = 0x14;
			public const int TypeError              = 0x15;
			public const int InvalidArgument        = 0x16;
			public const int WrongArgumentCount     = 0x17;
			public const int CantConstructType      = 0x18;
			public const int HostException          = 0x19;
			public const int Unsupported            = 0x1A;
			public const int InvalidEventFunction   = 0x1B;
		}

		// The names the Binder uses for codes of Code.
		public const int GeneralError			= Code.Exception;
		/// <summary>
		/// Each alias has the same value as its Code constant, so comparing code against
		/// TypeMismatch matches an exception raised with Code.TypeError.
		/// </summary>
		public const int TypeMismatch			= Code.TypeError;
		public const int MissingArgument		= Code.WrongArgumentCount;
		public const int ErrorCallingMethod		= Code.HostException;
		public const int PropertyIsReadOnly		= Code.ReadOnly;

        /// <summary>
        /// The Code value given at construction; the string-only constructor sets Code.Message, and
        /// the wrapping constructor copies it from the inner exception.
        /// </summary>
        public int code;
        public int data = 0;
        public object obj = null;

        public ExceptionState state = null;

        /// <summary>
        /// Message and Exception map to empty text, so for those codes a message with detail begins
        /// with ": ". Codes with no case, such as StackOverflow (0x0A) or 0x0C, come back as their
        /// decimal number, for example "10".
        /// </summary>
        private static string ToString(int code)
        {
            switch (code)
            {
                case Code.Message:               return "";
                case Code.Exception:             return "";
                case Code.NoBytecode:            return "no bytecode";
                case Code.NotReady:              return "VM not ready";
                case Code.NotExecuting:          return "VM not executing";
                case Code.BadOpcode:             return "bad opcode";
                case Code.UnimplementedOpcode:   return "unimplemented opcode";
                case Code.UnimplementedBuiltIn:  return "unimplemented built-in object";
                case Code.UnimplementedFunction: return "unimplemented function";
                case Code.NonExecOpcode:         return "non-executable opcode";
                case Code.InternalError:         return "internal error";
                case Code.StackLeak:             return "stack leak";
                case Code.Breakpoint:            return "breakpoint";
                case Code.ScriptException:       return "Javascript exception";
                case Code.VersionError:          return "version error";
                case Code.Undefined:             return "undefined";
                case Code.UndefinedFunction:     return "undefined function";
                case Code.NotAFunction:          return "not a function";
                case Code.ReadOnly:              return "read only object";
                case Code.TypeError:             return "type error";
                case Code.InvalidArgument:       return "invalid argument";
                case Code.WrongArgumentCount:    return "wrong argument count";
                case Code.CantConstructType:     return "can't construct type";
                case Code.HostException:         return "host exception";
                case Code.Unsupported:           return "unsupported object or function";
				case Code.InvalidEventFunction:  return "cannot use this function for an event";
                default:                         return code.ToString();
            }
        }

        public ScriptingRuntimeException(int code)
            : base(ToString(code))
        {
            this.code = code;
        }

        public ScriptingRuntimeException(int code, string message)
            : base(ToString(code) + ": " + message)
        {
            this.code = code;
        }

        /// <summary>
        /// Data is shown as uppercase hex without padding, so data 255 gives "...: 0xFF".
        /// </summary>
        public ScriptingRuntimeException(int code, int data)
            : base(ToString(code) + ": 0x" + string.Format("{0:X}", data))
        {
            this.code = code;
            this.data = data;
        }

        /// <summary>
        /// The message is built with obj.ToString(), so obj must be non-null for the base
        /// constructor call to succeed.
        /// </summary>
        public ScriptingRuntimeException(int code, object obj) : base(ToString(code) + ": " + obj.ToString())
        {
            this.code = code;
            this.obj = obj;
        }


        public ScriptingRuntimeException(string message)
            : base(message)
        {
            this.code = Code.Message;
        }

        // Specify a state for error reporting.
        public ScriptingRuntimeException(ExceptionState state, int code)
            : base(ToString(code))
        {
            this.state = state;
            this.code = code;
        }

        // Specify a state for error reporting.
        public ScriptingRuntimeException(ExceptionState state, int code, string message)
            : base(message)
        {
            // Unlike the state-less overloads, this one uses the message as given, with no code
            // text in front of it.
            this.state = state;
            this.code = code;
        }

        /// <summary>
        /// Only the wrapped exception's message, code, data and obj carry over; the wrapped
        /// instance itself is not kept.
        /// </summary>
        public ScriptingRuntimeException(ExceptionState state, ScriptingRuntimeException ex)
            : base(ex.Message)
        {
			this.state = state;
			code = ex.code;
			data = ex.data;
			obj = ex.obj;
        }

    }
}
