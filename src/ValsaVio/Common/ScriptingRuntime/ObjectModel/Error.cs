/*
 * Script error object carrying one message, built from script arguments and rendered as its name
 * plus that message.
 */
using System;
using ValsaVio.Common.ScriptingRuntime;

namespace ValsaVio.Common.ScriptingRuntime.ObjectModel {
	// An Error is just an object with a single data member: message.
	public class Error : ScriptObject {
		public string message;

		public Error() {
		}

		public Error(ScriptObject.Flags flags)
			: base(flags) {
		}

		public Error(string message) {
			this.message = message;
		}

		protected virtual string getErrorName() {
			return "Error";
		}

		/// <summary>
		/// No arguments leave message null; otherwise only the first argument is converted to a
		/// string.
		/// </summary>
		public override object construct(object[] arg) {
			if (arg.Length == 0)
				return new Error();
			else
				return new Error(ScriptConvert.toString(arg[0]));
		}

		public override object getValue() {
			// Constructor-flagged objects return themselves; else message "x" gives "Error: x",
			// and null gives "Error:".
			if ((flags & Flags.Constructor) != 0)
				return this;
			else
				return getErrorName() + (message == null ? ":" : (": " + message));
		}

		protected override ScriptObject getConstructor() {
			return BuiltIns.getConstructor(11);
		}
	}
}
