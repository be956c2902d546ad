using System;
using System.IO;
using System.Reflection;
using System.Collections;
using System.Diagnostics;
using ValsaVio.Client;
using ValsaVio.Runtime.Interop;

namespace ValsaVio.Common.ScriptingRuntime.ObjectModel
{

	/// <summary>
	/// The Binder layer provides mechanisms for converting script types to CLR types.
	/// 
	/// The Bind method is the main entry point from the module layer through which a script type name and
	/// a CLR type are bound together.  Bind will find a member name in the CLR type along
	/// with its methods, properties, fields, events and nested types and 
	/// return a ScriptObject which represents the find.
	/// </summary>
	internal class Binder
	{
		const int maxMisses = 100;

		public Binder(Program program)
		{
			this.program = program;
		}

		/// <summary>
		/// Bind takes a target CLR object and the name of a CLR method, property, event,
		/// or type and creates a ScriptObject to accomodate it. Bind does method, property,
		/// and event, weak type conversion between the script layer and the CLR.  Multiple-
		/// overloaded methods are also handled and result in a ScriptObject which performs
		/// dynamic overload resolution.
		/// Bind only exposes to the script those CLR methods, properties, and events that
		/// are marked with the [ScriptExport] attribute.
		/// </summary>
		/// <param name="target"></param>
		/// <param name="name"></param>
		/// <returns></returns>
		internal ScriptObject Bind(object target, string name, bool ignoreScriptExport)
		{
			string bindName;
			Binding binding;

			try 
			{
				ignoreScriptExport |= !Runtime.OnlyBindToScriptExport;

				// A Type target binds static members of that type; any other target binds members
				// of its runtime type. A null target throws here.
				Type type = target is Type ? (target as Type) : target.GetType();

				bindName = type+"."+name+(ignoreScriptExport ? ",all" : "");
				// The cache is static and keyed by type, member name and the export check, so a binding must
				// never hold the target; the target is supplied per call through
				// CreateScriptObject.
				binding = (Binding)typeBindingCache[bindName];

				//
				// 1st time through, name is bound
				//
				if(binding == null)
				{
					try
					{
						misses++;
						MemberInfo[] memberInfo = type.GetMember(name); 

						if(memberInfo.Length > 0)
						{
							// Only the first member decides the kind of binding; the rest of the
							// array matters only for method overloads.
							MemberInfo mi = memberInfo[0]; 
						
							//
							// Events are detected by checking for methods prefixed with add_ / remove_
							//
							if (mi.Name.StartsWith("add_"))
							{
								// "add_" is four characters, so "add_Click" yields the event name
								// "Click".
								EventInfo ei = type.GetEvent(mi.Name.Substring(4));
								if (ignoreScriptExport || HasScriptExport(type, ei))
									binding = new EventBindingAndObject(program, target, ei, true);
							}
							else if (mi.Name.StartsWith("remove_"))
							{
								// "remove_" is seven characters, so "remove_Click" yields "Click".
								EventInfo ei = type.GetEvent(mi.Name.Substring(7));
								if (ignoreScriptExport || HasScriptExport(type, ei))
									binding = new EventBindingAndObject(program, target, ei, false);
							}
							// Reached when the member was not an accessor or the event was not
							// exported; the member is then checked for export on its own.
							if (binding == null)
								if((ignoreScriptExport || HasScriptExport(type, (mi))))
							{
								if(mi is MethodInfo)
								{
									MethodInfo methodInfo = (mi as MethodInfo);
									if(!ignoreScriptExport)
										memberInfo = Array.FindAll(memberInfo, m => HasScriptExport(type, m));
									// A single params parameter takes precedence over overload
									// handling, so that method is bound as var-arg even when other
									// overloads exist.
									if(IsVarArgMethod(methodInfo))
										binding = new VarArgMethodBinding(methodInfo);
									else if(memberInfo.Length > 1)
										binding = new OverloadedMethodBinding(memberInfo);
									else
										binding = new MethodBinding(methodInfo);
								}
								else if(mi is PropertyInfo)
									binding = new PropertyBinding(mi as PropertyInfo);
								else if(mi is FieldInfo)
									binding = new PropertyBinding(mi as FieldInfo);
								else if(mi.MemberType == MemberTypes.NestedType)
									binding = new TypeBinding(mi as Type);
							}
						}
						//
						// Then check for types defined inside a module.  Remember that CScript has no notions of
						// namespaces...the module is a single namespace that contains both fields (defined using var at
						// the module level), functions, and types (class Foo {...}).
						//
						if (binding == null && target == program.entryModule.host.target)
						{
							//
							// Per convention if a module and one of its nested classes have the
							// same name, public entry points for module instantiation will
							// be defined through the default constructor for the nested type.
							// When compiled to an assembly, these types will be called
							// module.[module name, minus extension].ExportedClassType.
							//
							string typeName = System.IO.Path.GetFileNameWithoutExtension(type.FullName) + "." + name;
							// Returns null when no such type exists in the assembly, leaving the
							// binding null.
							Type exportedType = type.Assembly.GetType(typeName);
							if (exportedType != null)
								binding = new TypeBinding(exportedType);
						}
					}
					finally
					{
					}

					//
					// Cache results if we got one.
					//
					if(binding != null && !(binding is EventBindingAndObject))
						typeBindingCache.Add(bindName, binding);
				}
			}
			finally
			{
			}

			//
			// Create a script object to fit in the binding.  There is a copy whenever this is called 
			// so that the new ScriptObject gets the reference to the target instead of binding.  If 
			// the binding were to point at the target instead, then the target for multiple uses of 
			// a bind to the same type would result in it being corrupted.
			//
			if(binding != null)
				return binding.CreateScriptObject(program, target);
			else
			{
				// Unknown or non-exported members yield null and are not cached, so each later
				// lookup of the same name repeats the reflection search.
				return null;
			}
		}

		/// <summary>
		/// Converts one script value to the CLR type of a parameter, property or field. Numeric
		/// narrowing uses unchecked casts, so out-of-range values wrap instead of throwing: 300
		/// converted to byte gives 44.
		/// </summary>
		static object WeaklyConvert(Type type, object value, bool isIntrinsic, bool LeavingScriptingRuntime)
		{
			//
			// Primitive types are weakly converted into the target (from effectively
			// untyped data)
			//
			if(type.IsPrimitive)
			{
				switch(Type.GetTypeCode(type))
				{
					case TypeCode.Boolean:
						return ScriptConvert.toBoolean(value);
					case TypeCode.Char:
						// Char comes from the integer value, so 65 becomes 'A'; a string is not
						// taken as its first character.
						return (char)ScriptConvert.toInt(value);
					case TypeCode.SByte:
						return (sbyte)ScriptConvert.toInt(value);
					case TypeCode.Byte:
						return (byte)ScriptConvert.toInt(value);
					case TypeCode.UInt16:
						return (ushort)ScriptConvert.toInt(value);
					case TypeCode.Int16:
						return (short)ScriptConvert.toInt(value);
					case TypeCode.UInt32:
						return (uint)ScriptConvert.toInt(value);
					case TypeCode.Int32:
						return ScriptConvert.toInt(value);
					case TypeCode.UInt64:
						return (ulong)ScriptConvert.toLong(value);
					case TypeCode.Int64:
						return ScriptConvert.toLong(value);
					case TypeCode.Single:
						return (float)ScriptConvert.toSingle(value);
					case TypeCode.Double:
						return (double)ScriptConvert.toDouble(value);
					default:
						throw new ScriptingRuntimeException(
							ScriptingRuntimeException.GeneralError,
							"WeaklyConvert: type not handled: " + type);						
				}
			}
			else if(type == typeof(String))
				return ScriptConvert.toString(value);
			else if(type == typeof(Hashtable))
			{
				//
				// script object -> hashtable
				//
				if(value is ScriptObject && LeavingScriptingRuntime)
				{
					ScriptObject scriptObject = (ScriptObject)value;
					Hashtable hash = new Hashtable();
					// Each property value is assumed to be a ScriptObject; any other value makes
					// the cast throw.
					Hashtable properties = scriptObject.Properties;
					foreach(DictionaryEntry property in properties)
						hash.Add(property.Key.ToString(), ((ScriptObject)property.Value).getValue());
					return hash;
				}
				else if(value is ScriptObject)
					return (value as ScriptObject).Properties;
				else
					throw new ScriptingRuntimeException(ScriptingRuntimeException.TypeMismatch);
			}
			else
			{
				//
				// Possibly unbox a script object to get the underlying value.
				// We do not, however, unbox if we are dealing with an intrinsic
				// script object which may lack a target (might be null or undefined)
				// return-value -> param-value conversions are already unboxed.
				//
				if(!isIntrinsic && value is ScriptObject && 
					(((value as ScriptObject).flags & ScriptObject.Flags.DontUnboxInBindingLayer) == 0))
				{
					// The target is the underlying CLR value; a script object wrapping undefined
					// cannot be passed out.
					Object unboxed = ((ScriptObject)value).target;
					if(unboxed == VirtualMachine.UndefinedValue)
						throw new ScriptingRuntimeException(ScriptingRuntimeException.TypeMismatch);
					return unboxed;
				}
				else
				{
					//
					// An undefined value cannot be passed on unless the call is intrinsic.
					//
					if (!isIntrinsic && value == VirtualMachine.UndefinedValue) 
						throw new ScriptingRuntimeException(ScriptingRuntimeException.TypeMismatch);

					return value;
				}
			}
		}

		/// <summary>
		/// Retrieve the [ScriptExport] custom attribute for this member.
		/// </summary>
		/// <param name="mi"></param>
		/// <returns></returns>
		static bool HasScriptExport(Type type, MemberInfo mi)
		{
			
			// Inherited attributes are requested, but the base type is still walked below to find
			// members declared again there.
			foreach(Attribute a in mi.GetCustomAttributes(true))
				if(a is ScriptExport)
					return true;

			//
			// No script export attribute on the method; check for one on the
			// base type.
			//
			if(type.IsValueType || type.BaseType == typeof(object))
			{
				return false;
			}
			else
			{
				// Base members are matched by name only, so any overload in the base with the
				// export attribute exports this member.
				MemberInfo [] memberInfo = type.BaseType.GetMember(mi.Name,
					BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				foreach(MemberInfo baseMemInfo in memberInfo)
					if (Binder.HasScriptExport(type.BaseType, baseMemInfo))
						return true;
				return false;
			}
		}

		static bool IsVarArgMethod(MethodInfo mi)
		{
			ParameterInfo[] args = mi.GetParameters();
			// Only a method whose sole parameter is params qualifies; foo(int, params object[]) is
			// bound as an ordinary method.
			if(args.Length == 1)
			{
				foreach(Attribute attr in args[0].GetCustomAttributes(true))
					if(attr is ParamArrayAttribute)
						return true;
			}
			return false;
		}

		static object ConvertReturnValue(Type type, object obj)
		{
			// A null return from a non-void member stays null; only a void member gives undefined.
			if(obj != null)
			{
				//
				// ENUMERABLE -> SCRIPTARRAY
				//
				if(type.IsArray)
				{
					ScriptArray result = new ScriptArray();
					foreach(Object obj2 in obj as IEnumerable)
						result.push(new object[] { obj2 });
					return result;
				}
				else if(obj is IDictionary)
				{
					ScriptObject result = new ScriptObject();
					foreach(DictionaryEntry obj2 in obj as IDictionary)
						result.createProperty(obj2.Key.ToString(), obj2.Value);
					return result;
				}
				return obj;
			}
			else if(type != typeof(void))
				return obj;
			else
				return VirtualMachine.UndefinedValue;
		}


		/// <summary>
		/// Shared by all Binder instances and all programs; entries are never removed.
		/// </summary>
		static Hashtable typeBindingCache = new Hashtable();
		Hashtable instanceBindingCache = new Hashtable();
		int misses = 0;

		Program program;
		/// <summary>
		/// Returned in place of real results while bindings are disabled. Its call returns the same
		/// stub, so chained calls keep working without touching the CLR.
		/// </summary>
		class Stub:ScriptString
		{
			public Stub():base("", Flags.Writable) {}
			public override object call(object[] args)
			{
				return Binder._stub;
			}
		}
		static Stub _stub = new Stub();

		/// <summary>
		/// Method binding is the script type for 'method' or 'function pointer.' It
		/// marks the fact that the object being temporarily represented was exposed
		/// as a Function object in the script interpreter.  It is not a valid
		/// type to be returned by 'typeof' for example.
		/// </summary>
		internal class MethodBinding : Binding
		{
			System.Reflection.MethodInfo mi;
			public MethodBinding(System.Reflection.MethodInfo mi) => this.mi = mi;
			
			// translation layer for function calls that are found within the CLR
			internal class MethodObject: Function
			{
				private Program program;
				private System.Reflection.MethodInfo mi;

				public MethodObject(Program program, System.Reflection.MethodInfo mi, object target) : base(mi.Name, target, Flags.None)
				{ this.program = program; this.mi = mi; }

				public override object call(object[] args)
				{
					object result = null;
					try
					{
						if (!program.enableBindings && mi.Name != "pragma") return Binder._stub;
						System.Reflection.ParameterInfo[] paramInfo = mi.GetParameters();
						// Too few arguments fail; extra arguments are silently dropped by copying
						// into a shorter array.
						if (paramInfo.Length > args.Length)
							throw new ScriptingRuntimeException(ScriptingRuntimeException.MissingArgument);

						object[] newArgs;

						if (args.Length > paramInfo.Length)
							newArgs = new object[paramInfo.Length];
						else
							newArgs = args;

						// The first-character test skips the two string comparisons for most
						// names.
						bool isIntrinsic = mi.Name[0] == '_' && 
							(mi.Name == "_typeof" || mi.Name == "_instanceof");


						//
						// Determine whether or not we are about to go outside of the
						// scripting runtime and call some non-script code. This will
						// force the destructuring of combined read-only, write-only
						// script objects such as integers and booleans.
						//
						bool leavingScriptingRuntime = true;
						// Methods on ScriptObject and its subclasses keep script values as they
						// are, so a Hashtable parameter receives the live property table.
						if (mi.DeclaringType == typeof(ScriptObject) || mi.DeclaringType.IsSubclassOf(typeof(ScriptObject)))
							leavingScriptingRuntime = false;

						for(int i = 0; i < paramInfo.Length; i++)
							newArgs[i] = Binder.WeaklyConvert(paramInfo[i].ParameterType, args[i], isIntrinsic, leavingScriptingRuntime);

						try 
						{
							result = mi.Invoke(target, newArgs);
							result = Binder.ConvertReturnValue(mi.ReturnType, result);
						}
						catch(TargetInvocationException e)
						{
							// Reflection wraps the callee's exception; its inner exception is
							// reported so the script sees the real failure.
							throw new ScriptingRuntimeException(
								ScriptingRuntimeException.ErrorCallingMethod, 
								e.InnerException.ToString());
						}
						catch(Exception e)
						{
							throw new ScriptingRuntimeException(
								ScriptingRuntimeException.ErrorCallingMethod, 
								e.ToString());
						}
					}
					finally
					{
					}

					return result;
				}
			}

			public ScriptObject CreateScriptObject(Program program, object target)
			{
				return new MethodObject(program, mi, target);
			}
			public override string ToString()
			{
				string s = "Method '" + mi.DeclaringType.Name + "." + mi.Name + "(";
				foreach(ParameterInfo pi in mi.GetParameters())
					s += pi.ParameterType.Name + " " + pi.Name + ",";
				s = s.TrimEnd(new char[] {','}) + ")'";
				return s;
			}
		}
	
		/// <summary>
		/// Binds every overload of one name and picks the first whose parameter count the arguments
		/// can fill.
		/// </summary>
		internal class OverloadedMethodBinding : Binding
		{
			MemberInfo[] memberInfo;

			/// <summary>
			/// Overloaded methods are sorted in the order of parameter counts: for example,
			/// foo(Button, XPoint) comes before foo(Button).  Currently, we can only 
			/// distinguish between messages with prefix matches of parameter types, so
			/// we need to order these as high to low.  Understand that this approach
			/// is not perfect, as we cannot resolve prefix orderings or reordered types
			/// as well.
			/// </summary>
			/// <param name="_mi"></param>
			public OverloadedMethodBinding(MemberInfo [] _mi)
			{
				int overloadCount = 0;
				// This first pass only counts overloads; the maximum found here is reset and not
				// used afterwards.
				int maxParameters = -1;
				
				foreach(MemberInfo _s in _mi)
				{
					//
					// Overloads of both methods and constructors are handled by the
					// same binder.
					//
					if(_s is MethodInfo || _s is ConstructorInfo)
					{
						overloadCount++;
						int numParameters = GetParameters(_s).Length;
						if(numParameters > maxParameters)
							maxParameters = numParameters;
					}
				}
				this.memberInfo = new MemberInfo[overloadCount];

				// A selection sort by parameter count, highest first. Each chosen entry is nulled
				// so later passes skip it, which also clears the caller's array. Among equal
				// counts the earlier entry wins.
				for(int j = 0; j < overloadCount; j++)
				{
					maxParameters = -1;
					int maxParametersIndex = -1;
					for(int i = 0; i < _mi.Length; i++)
					{
						ParameterInfo[] pis = GetParameters(_mi[i]);
						if(pis != null)
						{
							int numParameters = pis.Length;
							if(numParameters > maxParameters)
							{
								maxParameters = numParameters;
								maxParametersIndex = i;
							}
						}
					}
					// An entry that is neither a method nor a constructor is never counted or
					// picked.
					Debug.Assert(maxParametersIndex != -1);
					this.memberInfo[j] = _mi[maxParametersIndex];
					_mi[maxParametersIndex] = null;
				}
			}

			public ScriptObject CreateScriptObject(Program program, object target)
			{
				return new OverloadedMethodObject(program, this.memberInfo, target);
			}
			public override string ToString()
			{
				return "OverloadedMethod '" + memberInfo[0].DeclaringType.Name + "." + memberInfo[0].Name + "'";
			}

			private static ParameterInfo[] GetParameters(MemberInfo _mi)
			{
				//
				// Combining overloads of methods and constructors
				// requires us to know about ConstructorInfo.
				//
				if(_mi is MethodInfo)
					return (_mi as MethodInfo).GetParameters();
				else if(_mi is ConstructorInfo)
					return (_mi as ConstructorInfo).GetParameters();
				else
					return null;
			}

			internal class OverloadedMethodObject : Function
			{
				Program program;
				MemberInfo [] mi_overloads;
				public OverloadedMethodObject(Program program, MemberInfo[] mi_overloads, object target) : base(mi_overloads[0].Name, target, Flags.None)
				{
					this.program = program;
					this.mi_overloads = mi_overloads;
				}

				public override object call(object[] args)
				{
					object result = null;
					try
					{
						if (!program.enableBindings)
							return Binder._stub;
						
						foreach(MemberInfo member in mi_overloads)
						{
							ParameterInfo[] paramInfo = OverloadedMethodBinding.GetParameters(member);

							// Selection goes by count alone, with no type check: with foo(a, b)
							// and foo(a), two or more arguments always pick foo(a, b), and a
							// conversion failure there is reported without trying another
							// overload.
							if(args.Length >= paramInfo.Length)
							{
								object[] newArgs;
								if (args.Length > paramInfo.Length)
									newArgs = new object[paramInfo.Length];
								else
									newArgs = args;

								//
								// Determine whether or not we are about to go outside of the
								// scripting runtime and call some non-script code. This will
								// force the destructuring of combined read-only, write-only
								// script objects such as integers and booleans.
								//
								bool leavingScriptingRuntime = true;
								if (member.DeclaringType == typeof(ScriptObject) || member.DeclaringType.IsSubclassOf(typeof(ScriptObject)))
									leavingScriptingRuntime = false;

								for(int i = 0; i < paramInfo.Length; i++)
									newArgs[i] = Binder.WeaklyConvert(paramInfo[i].ParameterType, args[i], false, leavingScriptingRuntime);

								try 
								{
									if(member is MethodInfo)
									{
										result = (member as MethodInfo).Invoke(target, newArgs);
										result = Binder.ConvertReturnValue((member as MethodInfo).ReturnType, result);
									}
									else // Constructor
										result = (member as ConstructorInfo).Invoke(newArgs);
								}
								catch(TargetInvocationException e)
								{
									throw new ScriptingRuntimeException(
										ScriptingRuntimeException.ErrorCallingMethod, 
										e.InnerException.ToString());
								}
								catch(Exception e)
								{
									throw new ScriptingRuntimeException(
										ScriptingRuntimeException.ErrorCallingMethod, 
										e.ToString());
								}

								return result;
							}
						}
						// Reached when every overload needs more arguments than were given.
						throw new ScriptingRuntimeException(ScriptingRuntimeException.MissingArgument);

					}
					finally
					{
					}
				}
			}
		}

		internal class VarArgMethodBinding : Binding
		{
			MethodInfo mi;
			public VarArgMethodBinding(MethodInfo mi) => this.mi = mi;

			internal class VarArgMethodMethodObject : Function
			{
				private Program program;
				private MethodInfo mi;

				public VarArgMethodMethodObject(Program program, MethodInfo mi, object target) : base(mi.Name, target, Flags.None)
				{ this.program = program; this.mi = mi; }

				public override object call(object[] args)
				{
					object result = null;
					try
					{
						if (!program.enableBindings)
							return Binder._stub;
						
						try
						{
							// The whole script argument array becomes the single params argument,
							// weakly converted to the element type unless that type is object.
							Type elementType = mi.GetParameters()[0].ParameterType.GetElementType();
							object varArgs = args;
							if (elementType != typeof(object))
							{
								bool leavingScriptingRuntime = !(mi.DeclaringType == typeof(ScriptObject) || mi.DeclaringType.IsSubclassOf(typeof(ScriptObject)));
								Array typedArgs = Array.CreateInstance(elementType, args.Length);
								for (int i = 0; i < args.Length; i++)
									typedArgs.SetValue(Binder.WeaklyConvert(elementType, args[i], false, leavingScriptingRuntime), i);
								varArgs = typedArgs;
							}
							result = mi.Invoke(target, new object[] { varArgs });
							result = Binder.ConvertReturnValue(mi.ReturnType, result);
						}
						catch(TargetInvocationException e)
						{
							throw new ScriptingRuntimeException(
								ScriptingRuntimeException.ErrorCallingMethod, 
								e.InnerException.ToString());
						}
						catch(Exception e)
						{
							throw new ScriptingRuntimeException(
								ScriptingRuntimeException.ErrorCallingMethod, 
								e.ToString());
						}

					}
					finally
					{
					}

					return result;
				}
			}

			public ScriptObject CreateScriptObject(Program program, object target)
			{
				return new VarArgMethodMethodObject(program, mi, target);
			}
			public override string ToString()
			{
				string s = "VarArgMethod '" + mi.DeclaringType.Name + "." + mi.Name + "(";
				foreach(ParameterInfo pi in mi.GetParameters())
					s += pi.ParameterType.Name + " " + pi.Name + ",";
				s = s.TrimEnd(new char[] {','}) + ")'";
				return s;
			}
		}

		/// <summary>
		/// One object serves as both binding and callable, so it holds the target itself; Bind
		/// therefore never caches it.
		/// </summary>
		internal class EventBindingAndObject : Function, Binding
		{
			private  class BoundEvent
			{
				public BoundEvent(EventInfo ei, object target, Delegate del, string key)
				{
					this.ei = ei;
					this.del = del;
					this.target = target;
					this.key = key;
				}
				public EventInfo ei;
				public object target;
				public Delegate del;
				public string key;
			}
			
			private Program program;
			private EventInfo ei;
			/// <summary>
			/// Holds only the handler from the last call; every delegate created by this object
			/// runs that handler, so a later add replaces the handler for earlier subscriptions
			/// too.
			/// </summary>
			private ScriptObject eventHandlerTarget;
			private bool addMethod;

			public EventBindingAndObject(Program program, object target, EventInfo ei, bool addMethod) : base(ei.Name, target, Flags.None)
			{
				this.program = program;
				this.ei = ei;
				this.addMethod = addMethod;
			}

			public void handleWelretoClientEventType(ClientEventArgs args)
				=> program.Execute(eventHandlerTarget, new object[] { args });
			public void handleDefaultEventType(object sender, EventArgs args)
				=> program.Execute(eventHandlerTarget, new object[] { sender, args });

			public static MethodInfo valsavioClientEventHandler = typeof(EventBindingAndObject).GetMethod("handleWelretoClientEventType");
			public static MethodInfo defaultEventHandler = typeof(EventBindingAndObject).GetMethod("handleDefaultEventType");

			public override object call(object[] args)
			{
				if(args.Length == 0)
					throw new ScriptingRuntimeException(
						ScriptingRuntimeException.MissingArgument);
						
				try
				{
					eventHandlerTarget = (ScriptObject)args[0];


					if (!(eventHandlerTarget is ModuleFunction))
						throw new ScriptingRuntimeException(27);

					//
					// Create a unique key by combining the bytecode position of the handler
					// with the hash code of the invoking module.
					//
					if (program.boundEvents == null)
						program.boundEvents = new ArrayList();

					ModuleFunction func = eventHandlerTarget as ModuleFunction;
					int bytecodePosition = func.bytecodePosition;
					// For example position 120 with hash 5 gives the key "120,5". The same
					// function added twice gives two entries with the same key, and each remove
					// drops only one of them.
					string key = bytecodePosition.ToString() + ',' + func.ec.invokingModule.GetHashCode().ToString();

					try
					{
						if (addMethod)
						{
							Delegate del;
							if (Runtime.EventType == Runtime.EventTypes.WelretoClient || Runtime.EventType == Runtime.EventTypes.Buffered)
								del = new ClientEventHandler(handleWelretoClientEventType);
							else
							{
								Debug.Assert(Runtime.EventType == Runtime.EventTypes.Default);

								del = new EventHandler(handleDefaultEventType);
							}
							BoundEvent e = new BoundEvent(ei, target, del, key);
							program.boundEvents.Add(e);
							// The entry is recorded before subscribing, so if the add method
							// throws, the entry stays in the list.
							ei.GetAddMethod().Invoke(target, new object[] { e.del });
						}
						else //!add_ => remove
						{
							UnbindEvents(program, key, ei, target);
						}

					}
					catch(TargetInvocationException e)
					{
						throw new ScriptingRuntimeException(
							ScriptingRuntimeException.ErrorCallingMethod, 
							e.InnerException.ToString());
					}
					catch(Exception e)
					{
						throw new ScriptingRuntimeException(
							ScriptingRuntimeException.ErrorCallingMethod, 
							e.ToString());
					}
				}
				catch (Exception e)
				{
					throw new ScriptingRuntimeException(
						ScriptingRuntimeException.GeneralError, 
						e.Message);
				}
				return null;
			}

			public ScriptObject CreateScriptObject(Program program, object target)
			{
				return this;
			}
			public override string ToString()
			{
				return "Event '" + ei.DeclaringType.Name + "." + ei.Name + "'";
			}

			/// <summary>
			/// A null key removes every bound event; a non-null key removes only the newest entry
			/// of that key on this event and target, walking from the end so RemoveAt does not
			/// shift unvisited items.
			/// </summary>
			internal static void UnbindEvents(Program program, string key, EventInfo ei, object target)
			{
				if (program.boundEvents != null)
				{
					for(int i = program.boundEvents.Count -1; i > -1; i--)
					{
						BoundEvent e = (BoundEvent)program.boundEvents[i];
						if ((e.key == key && e.ei.Name == ei.Name && e.target == target) || key == null)
						{
							e.ei.GetRemoveMethod().Invoke(e.target, new object[] { e.del });
							program.boundEvents.RemoveAt(i);
							if (key != null)
							{
								break;
							}
						}
					}
					// The list is cleared to null when empty; callers create it again on demand.
					if (program.boundEvents.Count == 0)
						program.boundEvents = null;
				}
			}
		}

		/// <summary>
		/// Attribute access binding (no arguments, no return)
		/// Indexers do not qualify for property binding; use a method
		/// or overloaded method binding.
		/// </summary>
		internal class PropertyBinding : Binding
		{
			PropertyInfo pi;
			FieldInfo fi;
			public PropertyBinding(PropertyInfo pi)
			{
				this.pi = pi;
				this.fi = null;
			}
			public PropertyBinding(FieldInfo fi)
			{
				this.pi = null;
				this.fi = fi;
			}

			// translation layers for property setting/getting in CLR
			internal class PropertyObject:ScriptObject
			{
				public PropertyObject(Program program, PropertyInfo pi, FieldInfo fi, object target) : base(target, Flags.None)
				{ 
					this.program = program;
					this.pi = pi; 
					this.fi = fi;
				}

				private Program program;
				private PropertyInfo pi;
				private FieldInfo fi;

				public override object getValue()
				{
					object result = null;
					try
					{
						if (!program.enableBindings)
							return Binder._stub;
						
						try
						{
							if(pi != null)
							{
								result = pi.GetValue(target, null);
								result = Binder.ConvertReturnValue(pi.PropertyType, result);
							}
							else
							{
								result = fi.GetValue(target);
								result = Binder.ConvertReturnValue(fi.FieldType, result);
							}
						}
						catch(TargetInvocationException e)
						{
							throw new ScriptingRuntimeException(
								ScriptingRuntimeException.ErrorCallingMethod, e.InnerException.ToString());
						}
						catch(Exception e)
						{
							throw new ScriptingRuntimeException(
								ScriptingRuntimeException.ErrorCallingMethod,
								e.ToString());
						}
					}
					finally
					{
					}

					return result;
				}

				public override void setValue(object value)
				{
					try
					{
						if (!program.enableBindings)
							return;
						
						try
						{
							//
							// Determine whether or not we are about to go outside of the
							// scripting runtime and call some non-script code. This will
							// force the destructuring of combined read-only, write-only
							// script objects such as integers and booleans.
							//
							Type declaringType = pi != null ? pi.DeclaringType : fi.DeclaringType;
							bool leavingScriptingRuntime = true;
							if (declaringType == typeof(ScriptObject) || declaringType.IsSubclassOf(typeof(ScriptObject)))
								leavingScriptingRuntime = false;
								
							if(pi != null)
							{ 
								// Property is Read-Only or Array
								if(pi.GetSetMethod() == null)
									throw new ScriptingRuntimeException(
										ScriptingRuntimeException.PropertyIsReadOnly);
								pi.SetValue(target, Binder.WeaklyConvert(pi.PropertyType, value, false, leavingScriptingRuntime), null);
							}
							else
								fi.SetValue(target, Binder.WeaklyConvert(fi.FieldType, value, false, leavingScriptingRuntime));
						}
						catch(TargetInvocationException e)
						{
							throw new ScriptingRuntimeException(
								ScriptingRuntimeException.ErrorCallingMethod, e.InnerException.ToString());
						}
						catch(Exception e)
						{
							throw new ScriptingRuntimeException(
								ScriptingRuntimeException.ErrorCallingMethod,
								e.ToString());
						}
					}
					finally
					{
					}
				}
			}

			public ScriptObject CreateScriptObject(Program program, object target)
			{
				return new PropertyObject(program, pi, fi, target);
			}
			public override string ToString()
			{
				if(pi != null)
					return "Property '" + pi.DeclaringType.Name + "." + pi.Name + "'";
				else
					return "Field '" + fi.DeclaringType.Name + "." + fi.Name + "'";
			}
		}

		internal class TypeBinding : Binding
		{
			Type type;
			public TypeBinding(Type type) => this.type = type;

			internal class TypeObject : ScriptObject
			{
				private Program program;
				private Type type;
				public TypeObject(Program program, Type type, object target) : base(target, Flags.Constructor)
				{
					this.program = program;
					this.type = type;
				}
				public override string getTypeName() => type.Name;

				public override string toString() => type.Name;
				public override object construct(object[] args)
				{
					// Only public instance constructors are found; a type with none gives error
					// 24.
					ConstructorInfo[] constructors = type.GetConstructors();
					if(constructors.Length == 0)
						throw new ScriptingRuntimeException(24);
					// Built on every construct call; no constructor binding is cached.
					OverloadedMethodBinding omb = new OverloadedMethodBinding(constructors);
					return omb.CreateScriptObject(program, target).call(args);
				}
				internal override ScriptObject getProperty(string name, Binder binder)
				{
					//
					// Members of the type are bound against the type itself.
					//
					return binder.Bind(type, name, true);
				}
			}

			public ScriptObject CreateScriptObject(Program program, object target)
			{
				return new TypeObject(program, type, target);
			}
		}
	}
}
