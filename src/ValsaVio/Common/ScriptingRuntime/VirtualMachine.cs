namespace ValsaVio.Common.ScriptingRuntime
{
    using System;
    using System.Text;
    using ValsaVio.Common.ScriptingRuntime.ObjectModel;

    //-----------------------------------------------------------------------

    class VirtualMachine
    {
        //=================
        // Properties
        //=================
        // Order bits are important. Do not change!
        public const int t1_int       = 0x00010000;
        /// <summary>
        /// First-operand type flags sit in the upper 16 bits so they can be OR-ed with
        /// second-operand flags without overlap. types() builds such a pair: a string and an int
        /// give 0x00040000 | 0x00000001 = 0x00040001.
        /// </summary>
        public const int t1_bool      = 0x00020000;
        public const int t1_string    = 0x00040000;
        public const int t1_double    = 0x00080000;
        public const int t1_object    = 0x00100000;
        public const int t1_scriptobject = 0x00200000;

        // Order bits are important. Do not change!
        public const int t2_int       = 0x00000001;
        /// <summary>
        /// Second-operand flags occupy the low bits, each equal to its t1 counterpart shifted right
        /// by 16.
        /// </summary>
        public const int t2_bool      = 0x00000002;
        public const int t2_string    = 0x00000004;
        public const int t2_double    = 0x00000008;
        public const int t2_object    = 0x00000010;
        public const int t2_scriptobject = 0x00000020;

        // Masks for two objects types
        public const int t12_strings  = t1_string    | t2_string;
        public const int t12_numeric  = (t1_int | t1_bool | t1_double) | (t2_int | t2_bool | t2_double);

        //=================
        // Instance fields
        //=================
        // Stack contains pointers to objects, integers and doubles. There is
        // a group of three parallel stacks, so that integers and doubles do not
        // have be boxed for stack operations. For efficiency and ease of managment,
        // the group stack is allocated into fixed-sized segments.
        private StackSegment s = new StackSegment(null);

        //=================
        // Global fields
        //=================
        internal ExecutionContext currentEc = null;
        private Binder binder = null;
        /// <summary>
        /// Top index within the current segment, handed between nested Execute calls. A calling
        /// instruction stores it before recursing, and each frame reloads it on entry and writes it
        /// back when it leaves.
        /// </summary>
        private int currentTop = 0;
        /// <summary>
        /// Bytecode position of the running frame. It is saved into the current context before a
        /// nested call and reported by getExceptionState.
        /// </summary>
        private int currentPos = 0;

        // A copy of bytecode position that is saved on demand, to avoid
        // the need for bytecode position parameters.
        private int getBytecodePositionResponse = 0;

        internal bool initialized = false;

        //=================
        // Static variables
        //=================

        internal static double Infinity = double.PositiveInfinity;
        internal static double NaN = double.NaN;

        internal static ScriptDouble InfinityProperty = new ScriptDouble(Infinity, ScriptObject.Flags.None);
        internal static ScriptDouble NaNProperty = new ScriptDouble(NaN, ScriptObject.Flags.None);
        internal static Undefined UndefinedValue = new Undefined();
        /// <summary>
        /// Shared placeholder returned for missing properties read by value. Because it carries the
        /// Temporary flag, a property lookup on it that finds nothing raises runtime error 17
        /// instead of creating the property.
        /// </summary>
        internal static ScriptObject UndefinedProperty = new ScriptObject(UndefinedValue, ScriptObject.Flags.Temporary);

        /// <summary>
        /// The binder built from the program is only passed to name-based property lookups in
        /// getProperty.
        /// </summary>
        public VirtualMachine(Program program) => this.binder = new Binder(program);

        /// <summary>
        /// Returns null while no context is running; otherwise the bytecode of the module the
        /// current context was invoked from.
        /// </summary>
        public byte[] GetBytecode() => this.currentEc == null ? null : this.currentEc.invokingModule.bytecode;

        /// <summary>
        /// Reports the position of the most recent call instruction, recorded just before the
        /// nested Execute, so it refers to the call site while the callee runs.
        /// </summary>
        public int GetBytecodePosition() => this.getBytecodePositionResponse;

        /// <summary>
        /// Snapshots the interpreter for an error report: the position, the opcode byte at pos (0
        /// when there is no bytecode or pos lies outside it), and the top two slots of each
        /// parallel stack in the current segment only. It also records the current context's source
        /// file and line. A top of -1 yields nulls and zeros, and a top of 0 fills only the first
        /// entry of each pair.
        /// </summary>
        private ExceptionState getExceptionState(int pos, int top)
        {
            ExceptionState state = new ExceptionState();
            state.bytecode = this.GetBytecode();
            state.bytecodePos = this.currentPos;
            if (state.bytecode != null && pos >= 0 && pos < state.bytecode.Length)
                state.opcode = state.bytecode[pos] & 0xff;
            else
                state.opcode = 0;
            state.topStackObject = (top >= 0) ? this.s.o[top] : null;
            state.secondStackObject = (top > 0) ? this.s.o[top - 1] : null;
            state.topStackInt = (top >= 0) ? this.s.i[top] : 0;
            state.secondStackInt = (top > 0) ? this.s.i[top - 1] : 0;
            state.topStackDouble = (top >= 0) ? this.s.d[top] : 0;
            state.secondStackDouble = (top > 0) ? this.s.d[top - 1] : 0;
            if (this.currentEc != null && this.currentEc.invokingModule != null) {
                state.sourceFile = this.currentEc.invokingModule.sourceFile;
                state.lineNumber = this.currentEc.lineNumber;
            }
            return state;
        }

        // compute types

        private static int types(object o1, object o2)
        {
            // Maps each operand to exactly one flag, testing string, int, double and bool in turn.
            // Anything else, including null and every ScriptObject, becomes the object flag.
            // Example: ("a", 2.5) gives t1_string | t2_double = 0x00040008.
            int t1, t2;
            if (o1 is string) t1 = t1_string;
            else if (o1 is int) t1 = t1_int;
            else if (o1 is double) t1 = t1_double;
            else if (o1 is bool) t1 = t1_bool;
            else t1 = t1_object;
            if (o2 is string) t2 = t2_string;
            else if (o2 is int) t2 = t2_int;
            else if (o2 is double) t2 = t2_double;
            else if (o2 is bool) t2 = t2_bool;
            else t2 = t2_object;
            return t1 | t2;
        }

        /// <summary>
        /// Walks the caller chain depth times, so depth 0 is the current context and 1 its caller.
        /// A depth past the end of the chain dereferences null.
        /// </summary>
        private ExecutionContext getCaller(int depth)
        {
            ExecutionContext parent = this.currentEc;
            for (int i = 0; i < depth; i++)
                parent = parent.caller;
            return parent;
        }

        public ExecutionContext GetCurrentExecutionContext() => this.currentEc;

        //===============================================================
        // Section: main execution loop

        internal object Execute(ExecutionContext ec)
        {
            // Set caller context
            if (this.currentEc != null) {
                // Records where the running frame stopped so it can resume there. It also carries
                // the frame's line number into the new context, so errors raised before the callee
                // sets its own line report the call site's line.
                this.currentEc.bytecodePosition = this.currentPos;
                ec.lineNumber = this.currentEc.lineNumber;
            }
            // Closures keep the caller they already have. On exit the finally block likewise
            // leaves currentEc alone for a closure, and the calling instruction's own finally
            // resets it.
            if (!ec.IsClosure)
                ec.caller = this.currentEc;

            // Set only when a script try block catches an exception, so the do-loop starts a fresh
            // frame at the handler position instead of leaving.
            bool continueExecuting = false;
            do {
                // Assume no continueExecuting
                continueExecuting = false;

                //================= start frame for execution context ec ========================

                // Make ec engine's current execution context
                this.currentEc = ec;

                // Copy regs into fast access variables

                int pos = this.currentEc.bytecodePosition;
                // top is reloaded from currentTop, which the calling instruction set after popping
                // the arguments. topEntry keeps that value for the stack-balance check on return.
                int top = this.currentTop;

                // Save state to be restored after exception processing
                int topEntry = top;
                int exceptionTop = top;
                // exceptionTop and opPos are refreshed at the start of every instruction, so an
                // error report describes the failing instruction with the stack as it was before
                // that instruction ran.
                int opPos = pos;

                // Save bytecode position in case an exception is thrown
                this.currentPos = pos;
                // Operation context
                Opcode opcode = Opcode.CallImmediate;
                // Holds the function or constructor popped by New or Call until funcCall builds
                // the context. opcode stays CallImmediate except between Call or New and funcCall,
                // which is how Pos ends up in the last branch there.
                ScriptObject scriptObject = null;
                int operand;
                bool exiting = false;

                try {
                    // Function-call and construction contexts run no bytecode here: the target
                    // object performs the call and its result is returned directly. Error 18 is
                    // raised when the target is the shared undefined placeholder, and 19 when it
                    // is not a script object.
                    if (ec.type == ExecutionContext.Type.FunctionCall)
                    {
                        if (ec.target == VirtualMachine.UndefinedProperty)
                            throw new ScriptingRuntimeException(18);
                        else if (ec.target is ScriptObject)
                            return ((ScriptObject)ec.target).call(ec.args);
                        else
                            throw new ScriptingRuntimeException(19);
                    }
                    else if (ec.type == ExecutionContext.Type.Construction)
                    {
                        // Construction needs a ScriptObject with the Constructor flag; anything
                        // else raises error 19.
                        scriptObject = ec.target as ScriptObject;
                        if (scriptObject != null &&
                            (scriptObject.flags & ScriptObject.Flags.Constructor) != 0)
                            return scriptObject.construct(ec.args);
                        else
                            throw new ScriptingRuntimeException(19);
                    }
                    unsafe
                    {
                        // The bytecode array is read through 'bytecodePtr' with bounds-checked indexing.
                        {
                            // Each pass through loop reads one opcode byte and advances pos past
                            // it before that opcode's operands are decoded.
                            byte[] bytes = this.currentEc.invokingModule.bytecode;
                            byte[] bytecodePtr = bytes;
                    loop:
                            exceptionTop = top;
                            opPos = pos;
                            // Cases move top directly. A case that only writes at top replaces the
                            // top slot in place.
                            switch (bytecodePtr[pos++])
                            {
                                //==========================================
                                // Bytecode Group: Setup Commands
                                //==========================================
                        case (int)Opcode.Nop:                   break;
                        // Push1 discards the top slot without clearing it.
                        case (int)Opcode.Push1:                 --top;                                      break;
                        // Dup copies all three parallel slots so the duplicate keeps whichever
                        // typed value was there. Dup2 copies only the object from two slots down.
                        case (int)Opcode.Dup:                   ++top; this.s.o[top] = this.s.o[top - 1]; this.s.d[top] = this.s.d[top - 1]; this.s.i[top] = this.s.i[top - 1]; break;
                        case (int)Opcode.Dup2:                  ++top; this.s.o[top] = this.s.o[top - 2];   break;

                        // Pushes the current value behind the top reference, leaving the reference
                        // below it.
                        case (int)Opcode.DupValue:              ++top; this.s.o[top] = this.getScriptObject(this.s.o[top - 1]).getValue(); break;
                        // Leaves the value where the reference was and pushes the reference above
                        // it, so the stack reads value then reference.
                        case (int)Opcode.SwapDup:
                            object o = this.s.o[top];
                            this.s.o[top] = this.getScriptObject(o).getValue();
                            ++top; this.s.o[top] = o; break;

                        case (int)Opcode.ThisValue:             ++top; this.s.o[top] = this.currentEc.thisContext;          break;
                        // Pushes the execution context object itself.
                        case (int)Opcode.CurrentFunction:       ++top; this.s.o[top] = this.currentEc;                      break;
                        // The depth operand follows getCaller: 0 pushes the current context
                        // itself.
                        case (int)Opcode.Caller:                ++top; this.s.o[top] = this.getCaller(readOperand(bytecodePtr, ref pos)); break;

                        case (int)Opcode.ModuleScope:           ++top; this.s.o[top] = this.currentEc.moduleScope; break;
                        // The operand is a property index into the module scope. The R variant
                        // asks for a reference and creates the property if it is missing. The
                        // plain variant yields the value, or the undefined placeholder when the
                        // property is missing.
                        case (int)Opcode.ModuleScopeField:      operand = readOperand(bytecodePtr, ref pos); ++top; this.s.o[top] = this.getProperty(this.currentEc.moduleScope, operand, false); break;
                        case (int)Opcode.ModuleScopeFieldR:     operand = readOperand(bytecodePtr, ref pos); ++top; this.s.o[top] = this.getProperty(this.currentEc.moduleScope, operand, true); break;

                        case (int)Opcode.ScriptHost:            ++top; this.s.o[top] = this.currentEc.invokingModule.host; break;
                        // Host lookups take a key from the string table. The name "arguments" on
                        // the host is served from the current context instead, as getProperty
                        // shows.
                        case (int)Opcode.ScriptHostField:       string key = this.readString(bytes, ref pos); ++top; this.s.o[top] = this.getProperty(this.currentEc.invokingModule.host, key, false); break;
                        case (int)Opcode.ScriptHostFieldR:      key = this.readString(bytes, ref pos); ++top; this.s.o[top] = this.getProperty(this.currentEc.invokingModule.host, key, true); break;

                        // Function entry offsets are relative to the position just after the
                        // offset field: an offset of 10 whose field ends at 40 targets 50. The new
                        // ModuleFunction captures the current context as its enclosing one.
                        case (int)Opcode.ModuleFunction:        int offset = readSignedPosition(bytecodePtr, ref pos) + pos; ++top; this.s.o[top] = this.getModuleFunction(this.currentEc, offset); break;
                        // Works like ModuleFunction, but the enclosing context is the caller at
                        // the depth read first, and the offset is read after it.
                        case (int)Opcode.ModuleFunctionParent:  int parentDepth = readOperand(bytecodePtr, ref pos); ExecutionContext parentEc = this.getCaller(parentDepth); offset = readSignedPosition(bytecodePtr, ref pos) + pos; ++top; this.s.o[top] = this.getModuleFunction(parentEc, offset); break;

                        // Local pushes the slot object itself, usable as an assignment target;
                        // LocalField pushes its current value.
                        case (int)Opcode.Local:                 int localIndex = readOperand(bytecodePtr, ref pos); ++top; this.s.o[top] = this.currentEc.locals[localIndex]; break;
                        case (int)Opcode.LocalField:            localIndex = readOperand(bytecodePtr, ref pos); ++top; this.s.o[top] = this.currentEc.locals[localIndex].getValue(); break;

                        // Field replaces the object on top with its property at the operand index.
                        // FieldInt takes the index from the int slot on top, pops it, and does the
                        // same to the object below. All four variants request references, so
                        // missing properties are created.
                        case (int)Opcode.Field:                 int fieldIndex = readOperand(bytecodePtr, ref pos); this.s.o[top] = this.getProperty(this.s.o[top], fieldIndex, true); break;
                        case (int)Opcode.FieldInt:              fieldIndex = this.s.i[top]; --top; this.s.o[top] = this.getProperty(this.s.o[top], fieldIndex, true); break;
                        case (int)Opcode.FieldString:           key = this.readString(bytes, ref pos); this.s.o[top] = this.getProperty(this.s.o[top], key, true); break;
                        // FieldR converts the top object to a string key, pops it, and looks the
                        // key up on the object beneath. With obj and "x" on the stack it leaves
                        // the reference to obj.x.
                        case (int)Opcode.FieldR:                key = ScriptConvert.toString(this.s.o[top]); --top; this.s.o[top] = this.getProperty(this.s.o[top], key, true); break;

                        // The Unwound variants mirror the lookups above with reference false. They
                        // yield values, and a missing property gives the undefined placeholder
                        // instead of being created.
                        case (int)Opcode.UnwoundFieldInt:       fieldIndex = readOperand(bytecodePtr, ref pos); this.s.o[top] = this.getProperty(this.s.o[top], fieldIndex, false); break;
                        case (int)Opcode.UnwoundFieldIntR:      fieldIndex = this.s.i[top]; --top; this.s.o[top] = this.getProperty(this.s.o[top], fieldIndex, false); break;
                        case (int)Opcode.UnwoundField:          key = this.readString(bytes, ref pos); this.s.o[top] = this.getProperty(this.s.o[top], key, false); break;
                        case (int)Opcode.UnwoundFieldR:         key = ScriptConvert.toString(this.s.o[top]); --top; this.s.o[top] = this.getProperty(this.s.o[top], key, false); break;

                        // Indexes outside the argument array push the undefined value rather than
                        // failing.
                        case (int)Opcode.Arg:                   int argIndex = readOperand(bytecodePtr, ref pos); ++top; this.s.o[top] = getArgumentValue(this.currentEc.args, argIndex); break;
                        // C# evaluates arguments left to right, so the depth operand is consumed
                        // before the index operand. The ArgumentRef keeps that caller's argument
                        // array and index, so assignments through it write into the array.
                        case (int)Opcode.ArgRef:                int refArgsIndex = readOperand(bytecodePtr, ref pos); ++top; this.s.o[top] = new ArgumentRef(this, this.getCaller(refArgsIndex).args, readOperand(bytecodePtr, ref pos)); break;
                        // Reads the depth, then the index, and pushes the value from that caller's
                        // arguments, or undefined when the index is out of range.
                        case (int)Opcode.CallerArg:             int argsIndex = readOperand(bytecodePtr, ref pos); ++top; this.s.o[top] = getArgumentValue(this.getCaller(argsIndex).args, readOperand(bytecodePtr, ref pos)); break;

                        // The constructor index is a single raw byte, not a variable-length
                        // operand.
                        case (int)Opcode.BuiltInConstructor :   byte constrIndex = readByte(bytecodePtr, ref pos); ++top;  this.s.o[top] = BuiltIns.getConstructor(constrIndex); break;

                        //==========================================
                        // Bytecode Group: Type Conversion Commands
                        //==========================================

                        // --- from object
                        case (int)Opcode.ToInt:           this.s.i[top] = ScriptConvert.toInt(this.s.o[top]); break;
                        // Conversions read one parallel slot at top and write another at the same
                        // index, so the source value stays where it was; ToInt, for example,
                        // leaves the object and sets the int slot. Booleans live on the int stack
                        // as 1 or 0.
                        case (int)Opcode.ToBool:          this.s.i[top] = ScriptConvert.toBoolean(this.s.o[top]) ? 1 : 0; break;
                        case (int)Opcode.ToDouble:        this.s.d[top] = ScriptConvert.toDouble(this.s.o[top]); break;
                        case (int)Opcode.ToString:        this.s.o[top] = ScriptConvert.toString(this.s.o[top]); break;

                        // --- from int
                        case (int)Opcode.IToBool:         this.s.i[top] = ScriptConvert.toBoolean(this.s.i[top]) ? 1 : 0; break;
                        // IToObj, BToObj and DToObj box the typed slot into the object slot, so
                        // object-level opcodes such as Add and the object comparisons can use it.
                        case (int)Opcode.IToObj:          this.s.o[top] = ScriptConvert.toIntegerObject(this.s.i[top]); break;
                        case (int)Opcode.IToDouble:       this.s.d[top] = ScriptConvert.toDouble(this.s.i[top]); break;
                        case (int)Opcode.IToString:       this.s.o[top] = ScriptConvert.toString(this.s.i[top]); break;

                        case (int)Opcode.BToObj:          this.s.o[top] = ScriptConvert.toBooleanObject(this.s.i[top] != 0); break;
                        case (int)Opcode.BToString:       this.s.o[top] = ScriptConvert.toString(this.s.i[top] != 0); break;

                        case (int)Opcode.DToObj:          this.s.o[top] = ScriptConvert.toDoubleObject(this.s.d[top]); break;
                        case (int)Opcode.DToInt:          this.s.i[top] = ScriptConvert.toInt(this.s.d[top]); break;
                        case (int)Opcode.DToString:       this.s.o[top] = ScriptConvert.toString(this.s.d[top]); break;

                        // SToInt casts the object to string first. A non-string there raises
                        // InvalidCastException, which the frame's catch turns into a runtime
                        // error.
                        case (int)Opcode.SToInt:          this.s.i[top] = ScriptConvert.toInt((string)this.s.o[top]); break;
                        case (int)Opcode.SToDouble:       this.s.d[top] = ScriptConvert.toDouble(this.s.o[top]); break;
                        case (int)Opcode.SToBool:         this.s.i[top] = ScriptConvert.toBoolean(this.s.o[top]) ? 1 : 0; break;

                        //==========================================
                        // Bytecode Group: Constant Loader Commands
                        //==========================================

                        case (int)Opcode.False:
                        // False and INil share the int 0, and True and INotNil share the int 1.
                        // Doubles and objects have their own constant loaders.
                        case (int)Opcode.INil:            ++top; this.s.i[top] = 0; break;
                        case (int)Opcode.True:
                        case (int)Opcode.INotNil:         ++top; this.s.i[top] = 1; break;
                        case (int)Opcode.DNil:            ++top; this.s.d[top] = 0.0; break;
                        case (int)Opcode.DNonNil:         ++top; this.s.d[top] = 1.0; break;
                        case (int)Opcode.Empty:           ++top; this.s.o[top] = ""; break;
                        case (int)Opcode.Null:            ++top; this.s.o[top] = null; break;

                        // PushByte takes the next raw byte as an unsigned value from 0 to 255.
                        // PushInt reads four big-endian bytes.
                        case (int)Opcode.PushByte:        ++top; this.s.i[top] = (int)bytecodePtr[pos++]; break;
                        case (int)Opcode.PushInt:         ++top; this.s.i[top] = readInt(bytecodePtr, ref pos); break;
                        case (int)Opcode.PushString:      ++top; this.s.o[top] = this.readString(bytes, ref pos); break;

                        // Doubles are eight bytes decoded with BitConverter, which uses the
                        // platform byte order rather than the big-endian order of readInt.
                        case (int)Opcode.PushDouble:      ++top; this.s.d[top] = readDouble(this.currentEc.invokingModule.bytecode, ref pos); break;

                        //==========================================
                        // Bytecode Group: Assignment Commands
                        //==========================================

                        case (int)Opcode.DupAssign:
                            // Assignment used as an expression: the value is popped, stored
                            // through the reference beneath, and then put in the reference's slot
                            // as the result. A stack of [ref, 5] becomes [5].
                            object otop = this.s.o[top--];
                            this.getScriptObject(this.s.o[top]).setValue(otop);
                            this.s.o[top] = otop;
                            break;

                        // Assign pops both the value and its target, leaving nothing behind.
                        case (int)Opcode.Assign:           top--; this.getScriptObject(this.s.o[top]).setValue(this.s.o[top + 1]); top--; break;

                        // The Pop variants also drop the assigned value; the plain ones keep it on
                        // the stack as the expression result.
                        case (int)Opcode.AssignLocal:      operand = readOperand(bytecodePtr, ref pos); currentEc.locals[operand].setValue(this.s.o[top]); break;
                        case (int)Opcode.AssignLocalPop:   operand = readOperand(bytecodePtr, ref pos); currentEc.locals[operand].setValue(this.s.o[top]); top--; break;

                        // Module assignments write by index into the module scope's locals array.
                        case (int)Opcode.AssignModule:     operand = readOperand(bytecodePtr, ref pos); this.currentEc.moduleScope.locals[operand].setValue(this.s.o[top]); break;
                        case (int)Opcode.AssignModulePop:  operand = readOperand(bytecodePtr, ref pos); this.currentEc.moduleScope.locals[operand].setValue(this.s.o[top]); top--; break;

                        //==========================================
                        // Bytecode Group: Arithmetic Commands
                        //==========================================

                        case (int)Opcode.Invalid0:
                        case (int)Opcode.DInvalid0:
                        // These three opcodes raise runtime error 6.
                        case (int)Opcode.OInvalid0: throw new ScriptingRuntimeException(6);

                        // Object addition can be for both addition as well as string concatenation
                        case (int)Opcode.Add:
                            --top;
                            object o1 = getObject(this.s.o[top]);
                            object o2 = getObject(this.s.o[top + 1]);
                            int combinedTypes = (types(o1, o2));
                            if ((combinedTypes & t12_strings) != 0)
                                this.s.o[top] = ScriptConvert.toString(o1) + ScriptConvert.toString(o2);
                            else
                                this.s.o[top] = ScriptConvert.toDoubleObject(ScriptConvert.toDouble(o1) + ScriptConvert.toDouble(o2));
                            break;
                        case (int)Opcode.Sub:
                            --top;
                            // Sub and Mul always convert both sides to double and push a boxed
                            // double.
                            this.s.o[top] = ScriptConvert.toDoubleObject(ScriptConvert.toDouble(this.s.o[top]) - ScriptConvert.toDouble(this.s.o[top + 1]));
                            break;
                        case (int)Opcode.Mul:
                            --top;
                            this.s.o[top] = ScriptConvert.toDoubleObject(ScriptConvert.toDouble(this.s.o[top]) * ScriptConvert.toDouble(this.s.o[top + 1]));
                            break;
                        case (int)Opcode.Div:
                            --top;
                            try
                            {
                                // Double division follows IEEE rules, so 1 divided by 0 gives
                                // Infinity and 0 divided by 0 gives NaN.
                                this.s.o[top] = ScriptConvert.toDoubleObject(ScriptConvert.toDouble(this.s.o[top]) / ScriptConvert.toDouble(this.s.o[top + 1]));
                            }
                            catch (ArithmeticException)
                            {
                                this.s.o[top] = ScriptConvert.toDoubleObject(NaN);
                            }
                            break;
                        case (int)Opcode.Mod:
                            --top;
                            try
                            {
                                // The double remainder by 0 gives NaN under IEEE rules.
                                this.s.o[top] = ScriptConvert.toDoubleObject(ScriptConvert.toDouble(this.s.o[top]) % ScriptConvert.toDouble(this.s.o[top + 1]));
                            }
                            catch (ArithmeticException)
                            {
                                this.s.o[top] = ScriptConvert.toDoubleObject(NaN);
                            }
                            break;

                        // SAdd concatenates the string forms of both objects, whatever their
                        // types.
                        case (int)Opcode.SAdd: --top; this.s.o[top] = ScriptConvert.toString(this.s.o[top]) + ScriptConvert.toString(this.s.o[top + 1]); break;

                        case (int)Opcode.SInvalid0:
                        case (int)Opcode.SInvalid1:
                        case (int)Opcode.SInvalid2:
                        case (int)Opcode.SInvalid3: --top; this.s.o[top] = ScriptConvert.toDoubleObject(NaN); break;  // Invalid opcodes yield NaN

                        // IAdd, ISub and IMul keep their results on the int stack.
                        case (int)Opcode.IAdd: --top; this.s.i[top] += this.s.i[top + 1]; break;
                        case (int)Opcode.ISub: --top; this.s.i[top] -= this.s.i[top + 1]; break;
                        case (int)Opcode.IMul: --top; this.s.i[top] *= this.s.i[top + 1]; break;
                        // IDiv converts to double before dividing and leaves the result in the
                        // double slot. So 7 / 2 gives 3.5, and a zero divisor gives Infinity or
                        // NaN rather than an exception.
                        case (int)Opcode.IDiv: --top; try { this.s.d[top] = (double)this.s.i[top] / this.s.i[top + 1]; } catch (ArithmeticException) { this.s.d[top] = Infinity; } break;
                        // IMod uses the integer remainder and stores it as a double, so 7 % 3
                        // gives 1.0. A zero divisor throws DivideByZeroException, which is caught
                        // here to give NaN.
                        case (int)Opcode.IMod: --top; try { this.s.d[top] = this.s.i[top] % this.s.i[top + 1]; } catch (ArithmeticException) { this.s.d[top] = NaN; } break;
                        // The D opcodes use only the double stack. DDiv and DMod follow IEEE
                        // rules, so a zero divisor gives Infinity or NaN.
                        case (int)Opcode.DAdd: --top; this.s.d[top] = this.s.d[top] + this.s.d[top + 1]; break;
                        case (int)Opcode.DSub: --top; this.s.d[top] = this.s.d[top] - this.s.d[top + 1]; break;
                        case (int)Opcode.DMul: --top; this.s.d[top] = this.s.d[top] * this.s.d[top + 1]; break;
                        case (int)Opcode.DDiv: --top; try {  this.s.d[top] = this.s.d[top] / this.s.d[top + 1]; } 
                        catch (ArithmeticException) { this.s.d[top] = Infinity; } break;
                        case (int)Opcode.DMod: --top; try { this.s.d[top] = this.s.d[top] % this.s.d[top + 1]; }
                        catch (ArithmeticException) { this.s.d[top] = NaN; } break;

                        //==========================================
                        // Bytecode Group: Conditions
                        //==========================================

                        case (int)Opcode.Eq:
                        // Object comparisons pop the right operand and leave 1 or 0 in the left
                        // operand's int slot. compareEQOnObjects holds the mixed-type rules.
                        case (int)Opcode.OEq: --top; this.s.i[top] = compareEQOnObjects(this.s.o[top], this.s.o[top + 1]) ? 1 : 0; break;
                        case (int)Opcode.IEq: --top; this.s.i[top] = this.s.i[top] == this.s.i[top + 1] ? 1 : 0; break;
                        case (int)Opcode.DEq: --top; this.s.i[top] = this.s.d[top] == this.s.d[top + 1] ? 1 : 0; break;

                        case (int)Opcode.Lt:
                        case (int)Opcode.OLt: --top; this.s.i[top] = compareLTOnObjects(this.s.o[top], this.s.o[top + 1]) ? 1 : 0; break;
                        case (int)Opcode.ILt: --top; this.s.i[top] = this.s.i[top] < this.s.i[top + 1] ? 1 : 0; break;
                        case (int)Opcode.DLt: --top; this.s.i[top] = this.s.d[top] < this.s.d[top + 1] ? 1 : 0; break;

                        case (int)Opcode.Lte:
                        case (int)Opcode.OLte: --top; this.s.i[top] = compareLEOnObjects(this.s.o[top], this.s.o[top + 1]) ? 1 : 0; break;
                        case (int)Opcode.ILte: --top; this.s.i[top] = (this.s.i[top] <= this.s.i[top + 1]) ? 1 : 0; break;
                        case (int)Opcode.DLte: --top; this.s.i[top] = (this.s.d[top] <= this.s.d[top + 1]) ? 1 : 0; break;

                        // OId and ONid compare references only, with no unwrapping or conversion.
                        case (int)Opcode.OId: --top; this.s.i[top] = (this.s.o[top] == this.s.o[top + 1]) ? 1 : 0; break;
                        case (int)Opcode.ONid: --top; this.s.i[top] = (this.s.o[top] != this.s.o[top + 1]) ? 1 : 0; break;

                        case (int)Opcode.JmpEq:
                        // The right operand is always popped. On a match the left operand is
                        // popped too before the jump; on a mismatch it stays on the stack. Offsets
                        // count from the position after the offset field.
                        case (int)Opcode.JmpOEq: --top; operand = readSignedPosition(bytecodePtr, ref pos); if (compareEQOnObjects(this.s.o[top], this.s.o[top + 1])) { --top; pos += operand; }    break;
                        case (int)Opcode.JmpIEq: --top; operand = readSignedPosition(bytecodePtr, ref pos); if (this.s.i[top] == this.s.i[top + 1]) { --top; pos += operand; }                break;
                        case (int)Opcode.JmpDEq: --top; operand = readSignedPosition(bytecodePtr, ref pos); if (this.s.d[top] == this.s.d[top + 1]) { --top; pos += operand; } break;

                        //==========================================
                        // Bytecode Group: Bitwise Operations
                        //==========================================

                        case (int)Opcode.BSLeft:    --top; this.s.i[top] = this.s.i[top] << this.s.i[top + 1]; break;
                        // Shifts use the int stack, and C# masks the count to its low five bits,
                        // so a shift by 33 acts like a shift by 1.
                        case (int)Opcode.BSRight:   --top; this.s.i[top] = this.s.i[top] >> this.s.i[top + 1]; break;
                        // BSZRight shifts as unsigned, so -1 shifted by 28 gives 15 rather than
                        // -1.
                        case (int)Opcode.BSZRight:  --top; this.s.i[top] = (int)((uint)this.s.i[top] >> this.s.i[top + 1]); break;
                        case (int)Opcode.BAnd:      --top; this.s.i[top] = this.s.i[top] & this.s.i[top + 1]; break;
                        case (int)Opcode.BXor:      --top; this.s.i[top] = this.s.i[top] ^ this.s.i[top + 1]; break;
                        case (int)Opcode.BOr:       --top; this.s.i[top] = this.s.i[top] | this.s.i[top + 1]; break;

                        //==========================================
                        // Bytecode Group: Unary Operators
                        //==========================================

                        case (int)Opcode.Void:           this.s.o[top] = null;       break;

                        // Unary ops rewrite the top slot in place. INot yields 1 only for 0, and
                        // BNot is the bitwise complement, turning 5 into -6.
                        case (int)Opcode.INeg:           this.s.i[top] = -this.s.i[top]; break;
                        case (int)Opcode.DNeg:           this.s.d[top] = -this.s.d[top]; break;
                        case (int)Opcode.BNot:           this.s.i[top] = ~this.s.i[top]; break;
                        case (int)Opcode.INot:           this.s.i[top] = (this.s.i[top] == 0) ? 1 : 0; break;

                        //==========================================
                        // Bytecode Group: Function Calling Convention
                        //==========================================

                        case (int)Opcode.New:
                            // New and Call pop the target object from the top. A non-ScriptObject
                            // raises error 24 for New and 19 for Call. The argument count follows
                            // as an operand, read at funcCall.
                            opcode = Opcode.Construct;
                            try {
                                scriptObject = (ScriptObject)this.s.o[top];
                                --top;
                            }
                            catch (InvalidCastException)
                            {
                                throw new ScriptingRuntimeException(24);
                            }
                            goto funcCall;

                        // Pos pops no target. At funcCall it reads a module function offset after
                        // the argument count and runs that function in a new scope context with
                        // the collected arguments.
                        case (int)Opcode.Pos:
                            goto funcCall;
                          
                        case (int)Opcode.Call: 
                            opcode = Opcode.Call;
                            try {
                                scriptObject = (ScriptObject)this.s.o[top];
                                --top;
                            }
                            catch (InvalidCastException)
                            {
                                throw new ScriptingRuntimeException(19);
                            }
                            goto funcCall;

                        funcCall:
                            // Collect args on stack into an array
                            int numArgs = readOperand(bytecodePtr, ref pos);
                            // Arguments sit below the popped target. numArgs slots are removed,
                            // stepping back into earlier segments while top is negative. Each step
                            // adds 31 because adjacent segments share two slots: with top 1 and
                            // three arguments, top becomes -2 and then 29 in the previous segment.
                            top -= numArgs;

                            while (top < 0)
                            {
                                top += (StackSegment.Size - 2);
                                s = s.prev;
                            }

                            // Copying runs upward from the deepest argument, which goes into the
                            // last array entry, so the first argument must be the topmost. When
                            // the scan reaches index 31 it continues at index 0 of the next
                            // segment, which mirrors that slot. In the example, args[2] is
                            // prev[30], args[1] is next[0] and args[0] is next[1].
                            StackSegment inStack = s;
                            object[] args = new object[numArgs];
                            int pInStack = top + 1;
                            int pOutStack = numArgs - 1;
                            while (pOutStack >= 0) {
                                if (pInStack == StackSegment.Size - 2 && inStack.next != null) {
                                    pInStack = 0;
                                    inStack = inStack.next;
                                }
                                args[pOutStack]= inStack.o[pInStack];
                                pOutStack--;
                                pInStack++;
                            }

                            // Create new execution context 
                            if (opcode == Opcode.Call)
                                ec = ExecutionContext.CreateFunctionCall(scriptObject, this.currentEc, args);
                            else if (opcode == Opcode.Construct)
                                ec = new ExecutionContext(ExecutionContext.Type.Construction, this.currentEc, null, scriptObject, args, false);
                            else
                            {
                                // Pos reads its function offset here, after the argument count,
                                // relative to the position that follows the offset.
                                offset = readSignedPosition(bytecodePtr, ref pos) + pos;
                                scriptObject = this.getModuleFunction(this.currentEc, offset);
                                ec = new ExecutionContext(ExecutionContext.Type.NewScope, this.currentEc, null, scriptObject, args, false);
                            }

                            // Records the call instruction's position for GetBytecodePosition
                            // while the callee runs.
                            this.getBytecodePositionResponse = opPos;

                            object response = null;
                            ExecutionContext caller = this.currentEc;

                            // Publishes the post-argument top so the nested Execute starts its
                            // frame there. The callee's result is then pushed into the lowest
                            // freed slot.
                            this.currentTop = top;
                            try
                            {
                                response = this.Execute(ec);
                            }
                            finally
                            {
                                // Restores this frame as current even when the callee throws, so
                                // the catch below checks this frame's tryDepth.
                                this.currentEc = caller;
                            }
                            ++top;
                            this.s.o[top] = response;
                    
                            // Resets the opcode so a following Pos is not taken for a call or
                            // construction.
                            opcode = Opcode.CallImmediate;
                            
                            break;

                        //==========================================
                        // Bytecode Group: Jumping
                        //==========================================

                        case (int)Opcode.VReturn: exiting = true; return this.s.o[top--];
                        // Halt ends the frame with null, while VReturn returns the popped top
                        // object. Both set exiting so the finally block checks stack balance.
                        case (int)Opcode.Halt:    exiting = true; return null;

                        // AssignEnd stores null through the reference on top and pops it.
                        case (int)Opcode.AssignEnd: this.getScriptObject(this.s.o[top]).setValue(null); --top; break;

                        // Adjust bytecode pointer to jump...this is the heart of ECMAScript flow control
                        case (int)Opcode.Jump:    operand = readSignedPosition(bytecodePtr, ref pos); pos += operand; break;
                        // Conditional jumps test the int slot and pop it whether or not the branch
                        // is taken. Offsets count from the position after the offset field, so a
                        // negative offset loops back.
                        case (int)Opcode.JmpTrue: operand = readSignedPosition(bytecodePtr, ref pos); if (this.s.i[top] != 0) pos += operand; --top; break;
                        case (int)Opcode.JmpFalse:operand = readSignedPosition(bytecodePtr, ref pos); if (this.s.i[top] == 0) pos += operand; --top; break;

                        //==========================================
                        // Bytecode Group: Exception Handling
                        //==========================================

                        case (int)Opcode.Throw:        throw new ScriptingRuntimeException(15, this.s.o[top--]);
                        // Each Try variant pushes an ExceptionInfo with absolute catch and finally
                        // positions and raises the context's tryDepth. The record stays on the
                        // object stack so unwindStack can find it, and TryExit or the handler pops
                        // it. Throw wraps the popped value in error 15 so a catch can recover it.
                        case (int)Opcode.Try:
                            ExceptionInfo einfo = new ExceptionInfo(ExceptionInfo.Type.TryCatch, this.currentEc);
                            einfo.catchPosition = readSignedPosition(bytecodePtr, ref pos) + pos;
                            einfo.finallyPosition = readSignedPosition(bytecodePtr, ref pos) + pos;
                            ++top; this.s.o[top] = einfo;
                            this.currentEc.tryDepth += 1;
                            break;
                        case (int)Opcode.TryFinally:
                            einfo = new ExceptionInfo(ExceptionInfo.Type.TryFinally, this.currentEc);
                            einfo.finallyPosition = readSignedPosition(bytecodePtr, ref pos) + pos;
                            this.s.o[++top] = einfo;
                            this.currentEc.tryDepth += 1;
                            break;
                        case (int)Opcode.TryCatchFinally:
                            einfo = new ExceptionInfo(ExceptionInfo.Type.TryCatchFinally, this.currentEc);
                            einfo.catchPosition = readSignedPosition(bytecodePtr, ref pos) + pos;
                            einfo.finallyPosition = readSignedPosition(bytecodePtr, ref pos) + pos;
                            this.s.o[++top] = einfo;
                            this.currentEc.tryDepth += 1;
                            break;
                        // Normal exit from a protected block pops its record, lowers tryDepth and
                        // jumps to the finally position, which TryCatch records as well.
                        case (int)Opcode.TryExit: einfo = (ExceptionInfo)this.s.o[top--]; this.currentEc.tryDepth -= 1; pos = einfo.finallyPosition; break;

                        // Stmt and Source do nothing here.
                        case (int)Opcode.Stmt: break;

                        //==========================================
                        // Bytecode Group: Virtual Machine Setup
                        //==========================================

                        case (int)Opcode.Post: operand = readOperand(bytecodePtr, ref pos); if (operand < 0 || operand > 1) throw new ScriptingRuntimeException(16); break;
                        // Vml sets the module's source file name, which appears in error reports.
                        case (int)Opcode.Vml:  this.currentEc.invokingModule.sourceFile = this.readString(bytes, ref pos);  break;
                        case (int)Opcode.Codepage:
                            this.currentEc.invokingModule.codepage = this.readString(bytes, ref pos);
                            // The codepage string names an encoding for Encoding.GetEncoding, and
                            // readString decodes with it from then on. An unknown name throws
                            // here.
                            this.currentEc.invokingModule.encoding = Encoding.GetEncoding(this.currentEc.invokingModule.codepage);
                            break;

                        // Sets the absolute start of the string table, relative to the position
                        // after the operand. Every readString adds its string index to this value,
                        // so it must be set before any string is read.
                        case (int)Opcode.StringTable:  this.currentEc.invokingModule.stringTablePosition = readOperand(bytecodePtr, ref pos) + pos;   break;

                        // Line numbers go into the context, and getExceptionState reports them.
                        case (int)Opcode.NewLine:  this.currentEc.lineNumber = readOperand(bytecodePtr, ref pos); break;
                        case (int)Opcode.Source:   break;
                        // Allocates a fresh writable, indirect ScriptObject for each local,
                        // replacing any earlier locals array.
                        case (int)Opcode.Locals:
                            operand = readOperand(bytecodePtr, ref pos);
                            this.currentEc.locals = new ScriptObject[operand];
                            for (int p = 0; p < operand; p++)
                                this.currentEc.locals[p] = new ScriptObject(ScriptObject.Flags.Writable | ScriptObject.Flags.Indirect);
                            break;

                            //==========================================
                            // Unknown Bytecode: Error
                            //==========================================
                        default:  throw new ScriptingRuntimeException(5);
                    }
                    // After every instruction, a top of 0 or 32 triggers a segment move, keeping
                    // the index inside the 33 slots. A push that reaches 32 continues in a new
                    // segment at index 1.
                    if ((top & StackSegment.HiLowMask) == 0)
                        top = this.adjustStack(top);

                    goto loop;
                        }
                }// end unsafe
            }   // END TRY
                catch (Exception e)
                {
                    // A script try block in this context takes the exception: the stack is unwound
                    // to the nearest ExceptionInfo, which is popped, and tryDepth is lowered.
                    if (this.currentEc.tryDepth > 0)
                    {
                        top = this.unwindStack(top);
                        ExceptionInfo einfo = this.s.o[top--] as ExceptionInfo;
                        this.currentEc.tryDepth -= 1;

                        // Catch variants resume at the catch position; TryFinally resumes at its
                        // finally position with nothing pushed.
                        switch (einfo.type)
                        {
                            case ExceptionInfo.Type.TryCatch:        pos = einfo.catchPosition; break;
                            case ExceptionInfo.Type.TryCatchFinally: pos = einfo.catchPosition; break;
                            case ExceptionInfo.Type.TryFinally:      pos = einfo.finallyPosition; break;
                        }
                        // A catch clause finds the thrown value, or the error's text, on the stack.
                        if (einfo.type != ExceptionInfo.Type.TryFinally)
                            this.s.o[++top] = (e is ScriptingRuntimeException && ((ScriptingRuntimeException)e).obj != null) ? ((ScriptingRuntimeException)e).obj : e.Message;
                        // The adjusted top is handed over through currentTop, and the do-loop
                        // restarts with the handler's context at the new position.
                        this.currentTop = top;
                        ec = einfo.ec;
                        ec.bytecodePosition = pos;
                        continueExecuting = true;
                    }
                    // An uncaught script error keeps a snapshot already attached by an inner
                    // frame, so the report points at the innermost failing instruction. Other .NET
                    // exceptions become error 1 with their message.
                    if (!continueExecuting)
                    {
                        if (e is ScriptingRuntimeException)
                        {
                            ScriptingRuntimeException sre = (ScriptingRuntimeException)e;
                            throw new ScriptingRuntimeException(sre.state != null ? sre.state : this.getExceptionState(opPos, exceptionTop), sre);
                        }
                        else  
                            throw new ScriptingRuntimeException(this.getExceptionState(opPos, exceptionTop), 
                                    1, e.Message);
                    }
                }
                finally
                {
                    // Runs on every way out of a frame attempt. A top on a segment boundary is
                    // moved between segments. Otherwise a returning frame whose top differs from
                    // its entry top raises error 13.
                    if ((top & StackSegment.HiLowMask) == 0)
                        top = this.adjustStack(top);
                    else if (exiting && this.isStackLeaking(top, topEntry))
                        throw new ScriptingRuntimeException(this.getExceptionState(pos, top), 
                                13);

                    // Restore caller, even when exceptioning
                    if (!continueExecuting)
                    {
                        // Clears stale object references above top in the current segment, then
                        // returns to the caller unless the context is a closure. It reloads
                        // currentPos and currentTop for the caller; currentPos becomes 0 when
                        // there is no caller.
                        for (int i = top + 1; i < StackSegment.Size; i++)
                            this.s.o[i] = null;
                        if (!this.currentEc.IsClosure)
                            this.currentEc = this.currentEc.caller;
                        this.currentPos = (this.currentEc != null) ? this.currentEc.bytecodePosition : 0;
                        this.currentTop = top;
                    }
                }

            }while (continueExecuting);
            return null;
        }

        //==========================================
        // Utilities
        //==========================================

        private int adjustStack(int top)
        {
            // Moves the stack across a segment boundary, keeping the two boundary slots
            // duplicated. At 32 it links a new segment, copies slots 31 and 32 into its slots 0
            // and 1, and returns 1. At 0 with a previous segment it copies slots 0 and 1 back into
            // that segment's 31 and 32, unlinks the current one and returns 31. At 0 with no
            // previous segment nothing changes.
            System.Diagnostics.Debug.Assert((top & StackSegment.HiLowMask) == 0);
            if (top > 0)
            {
                s = new StackSegment(s);
                this.s.i[0] = this.s.prev.i[top - 1];  this.s.o[0] = this.s.prev.o[top - 1];  this.s.d[0] = this.s.prev.d[top - 1];
                this.s.i[1] = this.s.prev.i[top];      this.s.o[1] = this.s.prev.o[top];      this.s.d[1] = this.s.prev.d[top];
                top = 1;
            }
            else if (this.s.prev != null)
            {
                top = StackSegment.HiLowMask;
                this.s.prev.i[top] = this.s.i[0];  this.s.prev.o[top] = this.s.o[0];  this.s.prev.d[top] = this.s.d[0];
                this.s.prev.i[top + 1] = this.s.i[1]; this.s.prev.o[top + 1] = this.s.o[1]; this.s.prev.d[top + 1] = this.s.d[1];
                this.s = this.s.prev;
                this.s.next = null;
            }
            return top;
        }

        /// <summary>
        /// Scans downward for the nearest ExceptionInfo. On reaching slot 0 it moves to the
        /// previous segment, where the mirrored slot 31 holds the same entry and is checked next.
        /// With no previous segment it returns -1.
        /// </summary>
        private int unwindStack(int top)
        {
            while (!(this.s.o[top] is ExceptionInfo))
            {
                if (top == 0)
                {
                    if (this.s.prev == null) return -1;
                    top = this.adjustStack(top);
                }
                else --top;
            }

            return top;
        }

        /// <summary>
        /// A frame is treated as leaking when it returns with a different top than it started with.
        /// Tops that are multiples of 32, the values adjustStack renumbers, are exempt.
        /// </summary>
        private bool isStackLeaking(int top, int topUponEntry)
        {
            if ((top & StackSegment.HiLowMask) == 0) return false;
            if ((topUponEntry & StackSegment.HiLowMask) == 0) return false;
            return (top != topUponEntry);
        }

        /// <summary>
        /// Resolves a named property on any value, wrapping primitives through getScriptObject. The
        /// host's "arguments" is looked up on the current context instead and, if missing, created
        /// there as a ScriptArray of the current arguments, so later reads in that context get the
        /// same array. Other missing properties raise error 17 on a Temporary wrapper, are created
        /// in reference mode, and otherwise yield UndefinedProperty.
        /// </summary>
        private object getProperty(object o1, string name, bool reference)
        {
            ScriptObject parent = getScriptObject(o1);
            bool isArguments = (parent == this.currentEc.invokingModule.host) && (name == "arguments");

            if (isArguments)
                parent = this.currentEc;

            ScriptObject result = parent.getProperty(name, this.binder);
            if (result == null)
            {
                if ((parent.flags & ScriptObject.Flags.Temporary) != 0)
                    throw new ScriptingRuntimeException(17);
                else if (isArguments)
                {
                    ScriptArray array = new ScriptArray();
                    array.init(this.currentEc.args);
                    result = parent.createProperty(name, array);
                }
                else if (reference) result = parent.createProperty(name);
                else result = UndefinedProperty;
            }

            // We want the property reference except for function objects, constructors, and the host's arguments
            if (reference || result is Function || (result.flags & ScriptObject.Flags.Constructor) != 0 || isArguments) 
                return result;
            else
                return result.getValue();  
        }

        /// <summary>
        /// Index-based counterpart of the string lookup, with no special case for arguments and no
        /// binder.
        /// </summary>
        private object getProperty(object o1, int index, bool reference)
        {
            ScriptObject parent = this.getScriptObject(o1);
            ScriptObject result = parent.getProperty(index);
            if (result == null)
            {
                if ((parent.flags & ScriptObject.Flags.Temporary) != 0)
                    throw new ScriptingRuntimeException(17);
                else if (reference) result = parent.createProperty(index);
                else result = UndefinedProperty;
            }

            // We want the property reference except for function objects and constructors
            if (reference || result is Function || (result.flags & ScriptObject.Flags.Constructor) != 0)
                return result;
            else
                return result.getValue();
        }

        /// <summary>
        /// Returns the undefined value for any index outside the array, negative ones included.
        /// </summary>
        private static object getArgumentValue(object[] args, int index)
        {
            if (index >= 0 && index < args.Length)
                return args[index];
            else
                return UndefinedValue;
        }

        /// <summary>
        /// Both sides are unwrapped first. When neither is a string, int, double or bool, null and
        /// the undefined value equal each other and everything else compares by reference. When
        /// either side is a string, the string forms are compared with Equals. Otherwise both
        /// become doubles, so int 3 equals double 3.0.
        /// </summary>
        private static bool compareEQOnObjects(object o1, object o2)
        {
            o1 = getObject(o1);
            o2 = getObject(o2);
            int combinedTypes = types(o1, o2);
            if (combinedTypes == (t1_object | t2_object))
                if (o1 == null && o2 == UndefinedValue)
                    return true;
                else if (o1 == UndefinedValue && o2 == null)
                    return true;
                else
                    return o1 == o2;
            else if ((combinedTypes & t12_strings) != 0 || (combinedTypes & t12_numeric) == 0)
                return ScriptConvert.toString(o1).Equals(ScriptConvert.toString(o2));
            else
                return ScriptConvert.toDouble(o1) == ScriptConvert.toDouble(o2);
        }

        /// <summary>
        /// Uses the same type split as equality, but two non-primitive values are never less than
        /// each other. Strings use string.CompareTo, so "10" sorts before "9".
        /// </summary>
        private static bool compareLTOnObjects(object o1, object o2)
        {
            o1 = getObject(o1);
            o2 = getObject(o2);
            int combinedTypes = types(o1, o2);
            if (combinedTypes == (t1_object | t2_object))
                return false;
            else if ((combinedTypes & t12_strings) != 0 || (combinedTypes & t12_numeric) == 0)
                return ScriptConvert.toString(o1).CompareTo(ScriptConvert.toString(o2)) < 0;
            else
                return ScriptConvert.toDouble(o1) < ScriptConvert.toDouble(o2);
        }

        /// <summary>
        /// Like compareLTOnObjects with &lt;=, except that two non-primitives fall back to the
        /// equality rules, so null &lt;= undefined is true.
        /// </summary>
        private static bool compareLEOnObjects(object o1, object o2)
        {
            o1 = getObject(o1);
            o2 = getObject(o2);
            int combinedTypes = types(o1, o2);
            if (combinedTypes == (t1_object | t2_object))
                if (o1 == null && o2 == UndefinedValue)
                    return true;
                else if (o1 == UndefinedValue && o2 == null)
                    return true;
                else
                    return o1 == o2;
            else if ((combinedTypes & t12_strings) != 0 || (combinedTypes & t12_numeric) == 0)
                return ScriptConvert.toString(o1).CompareTo(ScriptConvert.toString(o2)) <= 0;
            else
                return ScriptConvert.toDouble(o1) <= ScriptConvert.toDouble(o2);
        }

        //==========================================
        // Static Methods
        //==========================================

        unsafe private static byte readByte(byte* bytesPtr, ref int pos)
        {
            // The pointer overloads decode the same formats as the array overloads further down.
            return bytesPtr[pos++];
        }

        // Read a 32-bit integer
        unsafe private static int readInt(byte* bytesPtr, ref int pos)
        {
            // Big-endian: the bytes 00 00 01 02 give 258.
            return ((bytesPtr[pos++] & 0xff) << 24
                  | (bytesPtr[pos++] & 0xff) << 16
                  | (bytesPtr[pos++] & 0xff) << 8
                  |  bytesPtr[pos++] & 0xff);
        }

        // Read a signed integer from one or four bytes.
        unsafe private static int readSignedPosition(byte* bytesPtr, ref int pos)
        {
            // Signed counterpart of readOperand, sign-extended as the array version describes.
            int result = bytesPtr[pos++] & 0xff;

            if ((result & 0x80) != 0) // If high-bit is set, read in four bytes
            {
                result = (result & 0x7f) << 24
                       | (bytesPtr[pos++] & 0xff) << 16
                       | (bytesPtr[pos++] & 0xff) << 8
                       | bytesPtr[pos++] & 0xff;

                // Perform sign extension
                result <<= 1;
                result >>= 1;
            }
            else // Perform sign extension
            {
                result <<= 25;
                result >>= 25;
            }

            return result;
        }

        /// <summary>
        /// Unsigned variable-length form, decoded as the array version describes.
        /// </summary>
        unsafe private static int readOperand(byte* bytesPtr, ref int pos)
        {
            int result = bytesPtr[pos++] & 0xff;

            if ((result & 0x80) != 0) // If high-bit is set, read in four bytes
            {
                result = (result & 0x7f) << 24
                       | (bytesPtr[pos++] & 0xff) << 16
                       | (bytesPtr[pos++] & 0xff) << 8
                       | bytesPtr[pos++] & 0xff;
            }

            return result;
        }

        unsafe private static int readOperandIndirect(byte* bytesPtr, int pos)
        {
            int result = bytesPtr[pos++] & 0xff;

            // If high-bit is set, read in four bytes
            if ((result & 0x80) != 0)
                result = (result & 0x7f) << 24
                       | (bytesPtr[pos++] & 0xff) << 16
                       | (bytesPtr[pos++] & 0xff) << 8
                       | bytesPtr[pos++] & 0xff;

            return result;
        }

        private static byte readByte(byte[] bytes, ref int pos)
        {
            return bytes[pos++];
        }

        // Read a 32-bit integer
        private static int readInt(byte[] bytes, ref int pos)
        {
            return ((bytes[pos++] & 0xff) << 24
                  | (bytes[pos++] & 0xff) << 16
                  | (bytes[pos++] & 0xff) << 8
                  |  bytes[pos++] & 0xff);
        }

        // Read a signed integer from one or four bytes.
        private static int readSignedPosition(byte[] bytes, ref int pos)
        {
            // The one-byte form holds a 7-bit two's-complement value: 0x05 is 5, and 0x7F becomes
            // -1 after shifting left and then right by 25. With the high bit set, the remaining 31
            // bits of four big-endian bytes are sign-extended from bit 30, so C0 00 00 00 gives
            // -1073741824.
            int result = bytes[pos++] & 0xff;

            if ((result & 0x80) != 0) // If high-bit is set, read in four bytes
            {
                result = (result & 0x7f) << 24
                       | (bytes[pos++] & 0xff) << 16
                       | (bytes[pos++] & 0xff) << 8
                       | bytes[pos++] & 0xff;

                // Perform sign extension
                result <<= 1;
                result >>= 1;
            }
            else // Perform sign extension
            {
                result <<= 25;
                result >>= 25;
            }

            return result;
        }

        private static int readOperand(byte[] bytes, ref int pos)
        {
            // Below 0x80 the byte is the value itself. Otherwise the low 7 bits of that byte and
            // three more bytes form a 31-bit big-endian value, so 81 00 00 10 gives 16777232.
            int result = bytes[pos++] & 0xff;

            if ((result & 0x80) != 0) // If high-bit is set, read in four bytes
            {
                result = (result & 0x7f) << 24
                       | (bytes[pos++] & 0xff) << 16
                       | (bytes[pos++] & 0xff) << 8
                       | bytes[pos++] & 0xff;
            }

            return result;
        }

        private static int readOperandIndirect(byte[] bytes, int pos)
        {
            // Decodes the same format from a fixed position without moving the caller's position;
            // readString uses it to peek at a length field.
            int result = bytes[pos++] & 0xff;

            // If high-bit is set, read in four bytes
            if ((result & 0x80) != 0)
                result = (result & 0x7f) << 24
                       | (bytes[pos++] & 0xff) << 16
                       | (bytes[pos++] & 0xff) << 8
                       | bytes[pos++] & 0xff;

            return result;
        }

        // Read a 64-bit Double from the byte array.
        private static double readDouble(byte[] bytesArray, ref int pos)
        {
            // Advances exactly eight bytes; BitConverter throws if fewer than eight remain.
            double result = BitConverter.ToDouble(bytesArray, pos);
            pos = pos + 8;
            return result;
        }

        // Read a string, expect a bytecode pointer to an index field
        public unsafe string readString(byte* bytesPtr, byte[] bytesArray, ref int pos)
        {
            // The pointer argument is not used; decoding goes through the array overload.
            return this.readString(bytesArray, ref pos);
        }

        // Read a string, expect a bytecode position at an index field
        private string readString(byte[] bytesArray, ref int pos)
        {
            // The operand is an offset into the string table, and the entry there starts with a
            // variable-length length field followed by the encoded bytes. The field is skipped as
            // one byte for lengths up to 127 and four bytes otherwise, matching readOperand's two
            // forms. An entry 03 followed by three bytes yields a three-byte string starting one
            // past the entry.
            int stringPos = readOperand(bytesArray, ref pos) + this.currentEc.invokingModule.stringTablePosition;
            int stringLength = readOperandIndirect(bytesArray, stringPos);
            stringPos += stringLength <= 127 ? 1 : 4; // Skip the length field

            // Rejects negative positions or lengths and any length that runs past the end of the
            // array.
            if (stringPos < 0 || stringLength < 0 || stringLength > bytesArray.Length - stringPos)
                throw new IndexOutOfRangeException();

            // n starts as the byte count and is replaced by the number of chars the decoder
            // produced, which becomes the string length. The module's encoding is used once
            // Codepage has set one, and UTF-8 otherwise.
            int n = stringLength;
     
            // Create a character array; the subroutine takes a byte array and create the corresponding 
            // character array.
            char[] chars = new char[n];
  
            // Decode text
            if (this.currentEc.invokingModule.encoding != null)
                n = this.currentEc.invokingModule.encoding.GetDecoder().GetChars (bytesArray, stringPos, stringLength, chars, 0);
            else
                n = Encoding.UTF8.GetDecoder().GetChars (bytesArray, stringPos, stringLength, chars, 0);
  
            return new string(chars, 0, n);
        }

        /// <summary>
        /// Gives any value a ScriptObject view. Script objects pass through and the undefined value
        /// raises error 17. Numeric CLR types become Temporary ScriptDouble wrappers, bools become
        /// ScriptBoolean, strings ScriptString, and anything else a Temporary ScriptObject. A null
        /// target fails at GetType with a NullReferenceException, which Execute's catch turns into
        /// a runtime error.
        /// </summary>
        internal ScriptObject getScriptObject(object target)
        {
            ScriptObject result = target as ScriptObject;
            if (result != null) return result;

            if (target is Undefined)
                throw new ScriptingRuntimeException(17);

            switch (Type.GetTypeCode(target.GetType()))
            {
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.SByte:
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                case TypeCode.UInt64: 
                case TypeCode.Decimal: 
                    return new ScriptDouble(ScriptConvert.toDoubleObject(target), ScriptObject.Flags.Temporary);
                case TypeCode.Boolean: 
                    return new ScriptBoolean(((bool)target), ScriptObject.Flags.Temporary);
                case TypeCode.String: 
                    return new ScriptString(target as string, ScriptObject.Flags.Temporary);
            }

            return new ScriptObject(target, ScriptObject.Flags.Temporary);
        }

        /// <summary>
        /// Each call makes a new ModuleFunction bound to the given context and its this value,
        /// starting at the given absolute position.
        /// </summary>
        private ModuleFunction getModuleFunction(ExecutionContext ec, int bytecodePosition)
        {
            return new ModuleFunction(this, ec, ec.thisContext, bytecodePosition);
        }

        /// <summary>
        /// Unwraps a ScriptObject to its target, except a writable slot holding the undefined value
        /// or null, which comes back as the wrapper itself and so is typed as an object by types().
        /// Plain values pass through unchanged.
        /// </summary>
        private static object getObject(object target)
        {
            if (target is ScriptObject)
            {
                if ((((ScriptObject)target).flags & ScriptObject.Flags.Writable) != 0)
                    if (((ScriptObject)target).target == UndefinedValue || ((ScriptObject)target).target == null)
                        return target;
                return ((ScriptObject)target).target;
            }
            return target;
        }

        /// <summary>
        /// One segment of the value stack: parallel object, int and double arrays sharing one
        /// index, linked in both directions. Size 33 gives indexes 0 to 32, and HiLowMask 31 makes
        /// (top &amp; 31) zero at exactly 0 and 32 in that range, the points where adjustStack
        /// moves between segments. Slots 31 and 32 of a segment mirror slots 0 and 1 of the next.
        /// </summary>
        internal class StackSegment
        {
            public const int Size = 33;
            public const int HiLowMask = (Size - 2);

            public StackSegment prev = null;
            public StackSegment next = null;

            public object[] o = new object[StackSegment.Size];
            public int[] i = new int[StackSegment.Size];
            public double[] d = new double[StackSegment.Size];

            // Constructor

            public StackSegment(StackSegment prev)
            {
                // A segment created with a predecessor links both directions, so the constructor
                // call in adjustStack is enough to push a segment.
                if (prev != null)
                {
                    prev.next = this;
                    this.prev = prev;
                }
            }
        }

        /// <summary>
        /// Stack record of an active try block: which handler kinds it has, the context that opened
        /// it, and absolute catch and finally positions. catchPosition stays 0 for TryFinally.
        /// </summary>
        internal class ExceptionInfo
        {
            public enum Type:int
            {
                TryCatch, TryFinally, TryCatchFinally
            };

            public Type type;
            public ExecutionContext ec;
            public int catchPosition;
            public int finallyPosition;

            // Constructor
            public ExceptionInfo(Type type, ExecutionContext ec)
            {
                this.type = type;
                this.ec = ec;
            }
        }

        //===================================
        // Nested class: jscript array references
        class ArgumentRef : ScriptObject
        {
            /// <summary>
            /// Refers to one slot of an argument array, so writes through it land in that array.
            /// Property lookups act on the slot's current value as wrapped by the VM's
            /// getScriptObject. getValue reads an out-of-range index as undefined, and setValue
            /// ignores writes to one.
            /// </summary>
            private object[] array;
            private int arrayIndex;
            private VirtualMachine vm;

            public ArgumentRef(VirtualMachine vm, object[] array, int arrayIndex)
            {
                this.array = array;
                this.arrayIndex = arrayIndex;
                this.vm = vm;
            }
            internal override ScriptObject getProperty(int index)
            {
                return this.vm.getScriptObject(this.array[this.arrayIndex]).getProperty(index);
    
            }
            public override ScriptObject getProperty(string name)
            {
                return this.vm.getScriptObject(this.array[this.arrayIndex]).getProperty(name);
            }
            internal override ScriptObject getProperty(string name, Binder binder)
            {
                return this.vm.getScriptObject(this.array[this.arrayIndex]).getProperty(name, binder);
            }
            public override object getValue()
            {
                if (arrayIndex >= 0 && arrayIndex < this.array.Length)
                    return this.array[this.arrayIndex];
                else
                    return VirtualMachine.UndefinedValue;
            }
            public override void setValue(object o)
            {
                if (arrayIndex >= 0 && arrayIndex < this.array.Length)
                    this.array[this.arrayIndex] = o;
            }
            public override string toString()
            {
                if (this.arrayIndex >= 0 && this.arrayIndex < this.array.Length)
                    return "Ref: " + this.array[this.arrayIndex].ToString();
                else
                    return VirtualMachine.UndefinedValue.ToString();
            }
       }
    }
}
