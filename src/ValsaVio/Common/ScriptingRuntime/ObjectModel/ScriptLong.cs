/*
 * Wraps a script 64-bit integer. With the Constructor flag set, getValue returns the object
 * itself, otherwise a boxed long. setValue converts input through ScriptConvert.toLong and needs
 * Writable, otherwise TypeError. call converts its first argument and returns 0L when there is
 * none, while construct builds a new wrapper.
 */
using System;

namespace ValsaVio.Common.ScriptingRuntime.ObjectModel
{
	internal class ScriptLong : ScriptObject
	{
		#region Fields
		public Int64 value;

		#endregion
		#region Constructors
		public ScriptLong(Int64 value)
		{
			this.value = value;
		}

		public ScriptLong(Int64 value, Flags flags) : base(flags)
		{
			this.value = value;
		}
		#endregion
		#region Properties
		public override Object getValue()
		{
			if ((flags & Flags.Constructor) != 0)
			{
				return this;
			}
			return ScriptConvert.toLongObject(value);
		}

		public override void setValue(Object o)
		{		
			if ((flags & Flags.Writable) == 0)
				throw new ScriptingRuntimeException(ValsaVio.Runtime.ErrorCode.TypeError);

			value = ScriptConvert.toLong(o);
		}
		#endregion
		#region Methods
		public override Object call(Object [] args)
		{
			if (args.Length ==0)
			{
				return 0L;
			}
			return ScriptConvert.toLongObject(args[0]);
		}

		public override Object construct(Object [] args)
		{
			if (args.Length == 0)
				return new ScriptLong(0);
			else
				return new ScriptLong(ScriptConvert.toLong(args[0]));
		}
		#endregion
		#region Internal Methods
		/// <summary>
		/// No built-in constructor is linked to this type, so null is returned.
		/// </summary>
		protected override ScriptObject getConstructor()
		{
			return null;
		}
		#endregion
	}
}
