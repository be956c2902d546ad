// Stand-in for the tile script toolchain: the project has no script compiler and no sample bytecode.
// This small assembler writes the bytecode format that the client's scripting runtime
// (src/ValsaVio/Common/ScriptingRuntime/VirtualMachine.cs) reads, from a list of opcode/operand calls.
// It does not compile a language. Opcode values are those of its Opcode.cs; the comments give what the
// VM does with each.
//
// Format: one byte per opcode. Operands are 1 byte (0..127) or 4 bytes big-endian with the high bit of
// the first byte set. Positions (jumps, function bodies, try handlers) are signed 31-bit values in the
// 4-byte form, relative to the end of the operand. Strings are byte offsets into a string table of
// (length operand, bytes) entries; the StringTable record at the start gives its offset, relative to
// the end of its operand. Doubles are 8 bytes in BitConverter order.
//
// Conventions of the VM: the module runs from its start until Return (its value is what
// Program.Execute() returns) or ReturnVoid, so function bodies go after that. Stacks: objects, ints
// (also bools) and doubles are separate; tests and jumps use the int stack (ObjectToBool first), the
// helpers below leave objects. A call pushes the arguments LAST ONE FIRST, then the function, then
// CallFn(argc); the result is left (Pop it in a statement). Func(label) makes a closure over the
// current scope; its body reads arguments with Arg(i), allocates its own Locals(n), reaches the
// scope it was created in with OuterGet(1, i) and module variables with ModuleGet(i), and ends with
// Return or ReturnVoid with the stack as it found it. Host members (with [ScriptExport]) are reached
// by name: HostGet("tile").Get("showDetail") gives a callable method bound to its object,
// HostRef("title") + value + Op(Assign) sets a property; This is the host at module level. A host
// event is bound by calling its add_ accessor with a script function:
//   a.Func(onLoad).HostGet("tile").Get("add_onLoad").CallFn(1).Op(Assembler.Pop);
// the handler gets the ClientEventArgs as Arg(0) (its "sender" is exported).
using System;
using System.Collections;
using System.IO;
using System.Text;

namespace Welreto.Server
{
	public class Assembler
	{
		// stack and scope
		public const byte Nop = 0x00, Pop = 0x01, Dup = 0x02, DupSecond = 0x03, DupDeref = 0x04, DerefDup = 0x05;
		public const byte This = 0x0C, BuiltIn = 0x0D, Local = 0x0E, Caller = 0x0F, Module = 0x10, Host = 0x11;
		public const byte Function = 0x12, LocalObjectRef = 0x13, LocalObject = 0x14;
		public const byte PropRefByIndex = 0x15, PropRefByIndexIndirect = 0x16, PropByIndex = 0x17, PropByIndexIndirect = 0x18;
		public const byte PropRefByName = 0x19, PropRefByNameIndirect = 0x1A, PropByName = 0x1B, PropByNameIndirect = 0x1C;
		public const byte LocalArgument = 0x1D, ArgumentRef = 0x1E, Argument = 0x1F;
		// conversions between the object, int (also bool) and double stacks
		public const byte ObjectToInt = 0x20, ObjectToBool = 0x21, ObjectToDouble = 0x22, ObjectToString = 0x23;
		public const byte IntToBool = 0x24, IntToObject = 0x25, IntToDouble = 0x26, IntToString = 0x27;
		public const byte BoolToObject = 0x28, BoolToString = 0x29, DoubleToObject = 0x2A, DoubleToInt = 0x2B;
		public const byte DoubleToString = 0x2C, StringToInt = 0x2D, StringToDouble = 0x2E, StringToBool = 0x2F;
		// constants
		public const byte ConstIntZero = 0x30, ConstIntOne = 0x31, ConstDoubleZero = 0x32, ConstDoubleOne = 0x33;
		public const byte ConstEmptyString = 0x34, ConstNull = 0x35, ConstTrue = 0x36, ConstFalse = 0x37;
		public const byte ByteLiteral = 0x38, IntLiteral = 0x39, StringLiteral = 0x3A, DoubleLiteral = 0x3B;
		// object operators; Assign pops reference and value, AssignPop leaves the value
		public const byte Assign = 0x40, Add = 0x41, Subtract = 0x42, Multiply = 0x43, Divide = 0x44, Modulo = 0x45;
		public const byte TestEQ = 0x46, TestLT = 0x47, TestLE = 0x48, StrictEQ = 0x49, StrictNE = 0x4A;
		public const byte IntAdd = 0x51, IntSubtract = 0x52, IntMultiply = 0x53, IntDivide = 0x54, IntModulo = 0x55;
		public const byte IntTestEQ = 0x56, IntTestLT = 0x57, IntTestLE = 0x58;
		public const byte DoubleAdd = 0x61, DoubleSubtract = 0x62, DoubleMultiply = 0x63, DoubleDivide = 0x64, DoubleModulo = 0x65;
		public const byte DoubleTestEQ = 0x66, DoubleTestLT = 0x67, DoubleTestLE = 0x68;
		public const byte ShiftLeft = 0x70, ShiftRight = 0x71, UnsignedShiftRight = 0x72, BitwiseAnd = 0x73, BitwiseXor = 0x74, BitwiseOr = 0x75;
		public const byte IntNegate = 0x80, DoubleNegate = 0x81, BitwiseNot = 0x82, LogicalNot = 0x83, Void = 0x84;
		public const byte StringAdd = 0xC1, StringTestEQ = 0xC6, StringTestLT = 0xC7, StringTestLE = 0xC8;
		// scopes, calls, flow
		public const byte CallerFunction = 0x86, ModulePropByIndex = 0x87, ModulePropRefByIndex = 0x88;
		public const byte HostPropByName = 0x89, HostPropRefByName = 0x8A;
		public const byte StoreLocal = 0x8B, StoreLocalPop = 0x8C, StoreModule = 0x8D, StoreModulePop = 0x8E, AssignPop = 0x8F;
		public const byte Call = 0x90, CallImmediate = 0x91, Construct = 0x92, Delete = 0x93, Return = 0x94, ReturnVoid = 0x95;
		public const byte Jump = 0x96, JumpIfTrue = 0x97, JumpIfFalse = 0x98, Case = 0x99, StringCase = 0x9A, IntCase = 0x9B, DoubleCase = 0x9C;
		public const byte Throw = 0xA0, TryCatch = 0xA1, TryFinally = 0xA2, TryCatchFinally = 0xA3, EndTry = 0xA4, EndFinally = 0xA5;
		// records
		public const byte VersionNumber = 0xE0, StringTable = 0xE1, SourceFile = 0xE2, Codepage = 0xE3, LineNumber = 0xE4, AllocLocals = 0xE6;

		/// <summary>
		/// Built-in constructor numbers for BuiltIn (the runtime's Constructors).
		/// </summary>
		public const int ArrayConstructor = 0, ErrorConstructor = 11, TypeErrorConstructor = 16;

		public class Label
		{
			internal int pos = -1;
		}

		MemoryStream code = new MemoryStream();
		MemoryStream strings = new MemoryStream();
		Hashtable stringIndex = new Hashtable();
		ArrayList fixups = new ArrayList();	// { operand position, Label } pairs
		int stringTableOperand;
		Encoding encoding = Encoding.UTF8;

		/// <summary>
		/// Starts a module: version record (1), string table record and, when given, the source file.
		/// </summary>
		public Assembler(string sourceFile)
		{
			Op(VersionNumber, 1);
			code.WriteByte(StringTable);
			stringTableOperand = (int)code.Position;
			WriteLong(0);
			if (sourceFile != null)
				OpString(SourceFile, sourceFile);
		}

		public Assembler() : this(null) {}

		/// <summary>
		/// Codepage record: strings that follow in the table are written and read in this encoding.
		/// </summary>
		public Assembler SetCodepage(string name)
		{
			OpString(Codepage, name);
			encoding = Encoding.GetEncoding(name);
			return this;
		}

		public Label NewLabel()
		{
			return new Label();
		}

		/// <summary>
		/// Places the label at the current position.
		/// </summary>
		public Assembler Mark(Label label)
		{
			label.pos = (int)code.Position;
			return this;
		}

		/// <summary>
		/// An opcode with plain operands (indexes, counts, depths).
		/// </summary>
		public Assembler Op(byte opcode, params int[] operands)
		{
			code.WriteByte(opcode);
			foreach (int operand in operands)
				WriteOperand(operand);
			return this;
		}

		/// <summary>
		/// An opcode whose operands are plain values followed by one position (label).
		/// </summary>
		public Assembler OpLabel(byte opcode, Label target, params int[] operands)
		{
			Op(opcode, operands);
			fixups.Add(new object[] { (int)code.Position, target });
			WriteLong(0);
			return this;
		}

		/// <summary>
		/// An opcode whose operand is a string of the string table.
		/// </summary>
		public Assembler OpString(byte opcode, string s)
		{
			return Op(opcode, StringIndex(s));
		}

		public int StringIndex(string s)
		{
			object index = stringIndex[s];
			if (index == null) {
				index = (int)strings.Position;
				byte[] bytes = encoding.GetBytes(s);
				WriteOperand(strings, bytes.Length);
				strings.Write(bytes, 0, bytes.Length);
				stringIndex[s] = index;
			}
			return (int)index;
		}

		// ---- values (object stack unless said otherwise)

		public Assembler Str(string s) { return OpString(StringLiteral, s); }
		public Assembler Int(int v) { return Op(IntLiteral).Raw(v).Op(IntToObject); }
		public Assembler Num(double v) { Op(DoubleLiteral); byte[] b = BitConverter.GetBytes(v); code.Write(b, 0, 8); return Op(DoubleToObject); }
		public Assembler Bool(bool v) { return Op(v ? ConstTrue : ConstFalse).Op(BoolToObject); }
		public Assembler Null() { return Op(ConstNull); }

		/// <summary>
		/// Value of a host member (a method gives a callable Function); HostRef gives the reference to assign.
		/// </summary>
		public Assembler HostGet(string name) { return OpString(HostPropByName, name); }
		public Assembler HostRef(string name) { return OpString(HostPropRefByName, name); }

		/// <summary>
		/// Replaces the object on top with the value (Get) or reference (Ref) of its named property.
		/// </summary>
		public Assembler Get(string name) { return OpString(PropByName, name); }
		public Assembler Ref(string name) { return OpString(PropRefByName, name); }

		public Assembler Locals(int count) { return Op(AllocLocals, count); }
		public Assembler LocalRef(int index) { return Op(Local, index); }
		public Assembler LocalGet(int index) { return Op(LocalObject, index); }
		public Assembler LocalSet(int index) { return Op(StoreLocalPop, index); }
		public Assembler ModuleGet(int index) { return Op(ModulePropByIndex, index); }
		public Assembler ModuleSet(int index) { return Op(StoreModulePop, index); }
		/// <summary>
		/// Value of local 'index' of the scope 'depth' levels out (a closure's defining scope is 1).
		/// </summary>
		public Assembler OuterGet(int depth, int index) { return Op(Caller, depth).Op(PropByIndex, index); }
		public Assembler OuterRef(int depth, int index) { return Op(Caller, depth).Op(PropRefByIndex, index); }
		public Assembler Arg(int index) { return Op(LocalArgument, index); }

		/// <summary>
		/// Pushes a closure over the current scope for the function body at 'body'.
		/// </summary>
		public Assembler Func(Label body) { return OpLabel(Function, body); }
		/// <summary>
		/// Calls the function on top with the 'argc' values below it (pushed last argument first);
		/// leaves the result.
		/// </summary>
		public Assembler CallFn(int argc) { return Op(Call, argc); }
		public Assembler New(int argc) { return Op(Construct, argc); }
		public Assembler Line(int line) { return Op(LineNumber, line); }
		public Assembler Goto(Label target) { return OpLabel(Jump, target); }
		public Assembler Try(Label catchAt, Label finallyAt) { OpLabel(TryCatch, catchAt); fixups.Add(new object[] { (int)code.Position, finallyAt }); WriteLong(0); return this; }

		Assembler Raw(int v)
		{
			code.WriteByte((byte)(v >> 24)); code.WriteByte((byte)(v >> 16)); code.WriteByte((byte)(v >> 8)); code.WriteByte((byte)v);
			return this;
		}

		void WriteOperand(int v) { WriteOperand(code, v); }

		static void WriteOperand(Stream s, int v)
		{
			if (v >= 0 && v < 0x80)
				s.WriteByte((byte)v);
			else
				WriteLong(s, v);
		}

		void WriteLong(int v) { WriteLong(code, v); }

		static void WriteLong(Stream s, int v)
		{
			s.WriteByte((byte)(0x80 | ((v >> 24) & 0x7f))); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v);
		}

		/// <summary>
		/// The module: the code followed by the string table.
		/// </summary>
		public byte[] ToArray()
		{
			byte[] c = code.ToArray();
			foreach (object[] f in fixups) {
				Label label = (Label)f[1];
				if (label.pos < 0)
					throw new InvalidOperationException("label not placed");
				Patch(c, (int)f[0], label.pos - ((int)f[0] + 4));
			}
			Patch(c, stringTableOperand, c.Length - (stringTableOperand + 4));
			MemoryStream all = new MemoryStream();
			all.Write(c, 0, c.Length);
			strings.WriteTo(all);
			return all.ToArray();
		}

		static void Patch(byte[] c, int at, int v)
		{
			MemoryStream m = new MemoryStream();
			WriteLong(m, v);
			Array.Copy(m.ToArray(), 0, c, at, 4);
		}
	}
}
