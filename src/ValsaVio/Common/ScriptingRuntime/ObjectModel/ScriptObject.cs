using System;
using System.Collections;
using System.Globalization;

namespace ValsaVio.Common.ScriptingRuntime.ObjectModel
{
	/// <summary>
	/// Base of every script value. Its own properties are a table of writable, indirect slots
	/// (objects whose target holds the value); a name it does not hold is looked up on its CLR
	/// target through the Binder. A slot or a wrapper yields its target as value, a plain object
	/// yields itself. Enumerating an object walks its property names.
	/// </summary>
	public class ScriptObject : IEnumerable, IEnumerator
	{
		[Flags]
		public enum Flags
		{
			None = 0,
			Temporary = 1,
			Writable = 2,
			Indirect = 4,
			Constructor = 8,
			DontUnboxInBindingLayer = 16
		}

		public Flags flags;
		public object target;
		protected internal Hashtable properties;
		protected IDictionaryEnumerator enumerator;

		public ScriptObject()
		{
			flags = Flags.Writable;
		}

		public ScriptObject(object target)
		{
			this.target = target;
		}

		public ScriptObject(object target, Flags flags)
		{
			this.target = target;
			this.flags = flags;
		}

		public ScriptObject(Flags flags)
		{
			this.flags = flags;
		}

		public Hashtable Properties
		{
			get
			{
				if (properties == null)
					properties = new Hashtable();
				return properties;
			}
		}

		public virtual object getValue()
		{
			if (target != null || (flags & Flags.Indirect) != 0)
				return target;
			return this;
		}

		public virtual void setValue(object o)
		{
			if ((flags & Flags.Writable) == 0)
				throw new ScriptingRuntimeException(ValsaVio.Runtime.ErrorCode.TypeError);
			target = o;
		}

		public virtual object call(object[] args)
		{
			throw new ScriptingRuntimeException(ScriptingRuntimeException.Code.NotAFunction);
		}

		public virtual object construct(object[] args)
		{
			throw new ScriptingRuntimeException(ScriptingRuntimeException.Code.CantConstructType);
		}

		public virtual ScriptObject getProperty(string name)
		{
			return properties == null ? null : (ScriptObject)properties[name];
		}

		internal virtual ScriptObject getProperty(int index)
		{
			return getProperty(index.ToString());
		}

		/// <summary>
		/// Own properties first, then the members of the target (of this object when it has no
		/// target) that the Binder exposes.
		/// </summary>
		internal virtual ScriptObject getProperty(string name, Binder binder)
		{
			ScriptObject result = getProperty(name);
			if (result == null && binder != null)
				result = binder.Bind(target != null ? target : this, name, false);
			return result;
		}

		public virtual ScriptObject createProperty(string name)
		{
			return createProperty(name, VirtualMachine.UndefinedValue);
		}

		public virtual ScriptObject createProperty(string name, object value)
		{
			ScriptObject slot = new ScriptObject(value, Flags.Writable | Flags.Indirect);
			Properties[name] = slot;
			return slot;
		}

		internal virtual ScriptObject createProperty(int index)
		{
			return createProperty(index.ToString());
		}

		protected virtual ScriptObject getConstructor()
		{
			return null;
		}

		public virtual string getClassName()
		{
			return "Object";
		}

		public virtual string getTypeName()
		{
			return "object";
		}

		/// <summary>
		/// The text of the value, or "[object Object]" for a plain object.
		/// </summary>
		public virtual string toString()
		{
			object value = getValue();
			return value != this ? ScriptConvert.toString(value) : "[object " + getClassName() + "]";
		}

		public override string ToString()
		{
			return toString();
		}

		public virtual void Reset()
		{
			enumerator = properties == null ? null : properties.GetEnumerator();
		}

		public virtual bool MoveNext()
		{
			return enumerator != null && enumerator.MoveNext();
		}

		/// <summary>
		/// The name of the current property.
		/// </summary>
		public virtual object Current
		{
			get { return enumerator == null ? null : enumerator.Key; }
		}

		public IEnumerator GetEnumerator()
		{
			Reset();
			return this;
		}

		/// <summary>
		/// True for a name made of decimal digits only that fits an int, e.g. "12" but not "-1".
		/// </summary>
		protected static bool PositiveInteger(string s, out int value)
		{
			return int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out value);
		}
	}
}
