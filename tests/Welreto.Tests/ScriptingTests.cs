/*
 * Each test hand-assembles a small program with Assembler, loads its bytes into a fresh Runtime
 * with a Host wrapped as the module's This, runs it and checks the returned value, the Host's
 * state or the ScriptingRuntimeException it throws. Host shows what a script can reach: members
 * marked [ScriptExport] are read, assigned and called by name, and an unmarked method cannot be
 * called. ArrayMethodsKeepEveryElement calls ScriptArray directly and runs no bytecode.
 * HostEventFiresIntoScriptHandler sets the static Runtime.EventType before it runs.
 */
using System;
using ValsaVio.Client;
using ValsaVio.Common.ScriptingRuntime;
using ValsaVio.Common.ScriptingRuntime.ObjectModel;
using ValsaVio.Runtime.Interop;
using Welreto.Server;
using Xunit;

namespace Welreto.Tests
{
	// Hand-assembled programs run as ZZMLTile runs a tile's bytecode.
	public class ScriptingTests
	{
		[ScriptExport]
		public class Host
		{
			[ScriptExport] public int count;
			[ScriptExport] public string title { get; set; }
			[ScriptExport] public event ClientEventHandler onPing;
			[ScriptExport] public string greet(string name) { return "hi " + name; }
			[ScriptExport] public string describe(Host other) { return other.title; }
			public string secret() { return "hidden"; }
			/// <summary>
			/// Runs the handlers a script added through add_onPing, with this host as the sender of
			/// the event arguments.
			/// </summary>
			public void Ping() { onPing(new ClientEventArgs(this)); }
		}

		static object Run(Assembler a, Host host)
		{
			// Execute returns the value left by the module's Return, or whatever ReturnVoid gives.
			return new Runtime().LoadProgram(a.ToArray(), new ScriptObject(host), "test").Execute();
		}

		static ScriptingRuntimeException RunFails(Assembler a)
		{
			return Assert.Throws<ScriptingRuntimeException>(() => Run(a, new Host()));
		}

		[Fact]
		public void ArithmeticAndLocals()
		{
			// var a = 6, b = 7; return "n=" + (a * b + 0.5) + "," + (a - b | 0) + "," + (a / 4), the last on ints
			Assembler a = new Assembler("arith.js").Locals(2).Line(1);
			a.Num(6).LocalSet(0).Num(7).LocalSet(1);
			// 6 * 7 = 42, plus 0.5 gives 42.5, which Add then joins to "n=" below it.
			a.Str("n=").LocalGet(0).LocalGet(1).Op(Assembler.Multiply).Num(0.5).Op(Assembler.Add).Op(Assembler.Add);
			a.Str(",").Op(Assembler.Add);
			// On the int stack, 6 - 7 = -1.
			a.LocalGet(0).Op(Assembler.ObjectToInt).LocalGet(1).Op(Assembler.ObjectToInt).Op(Assembler.IntSubtract).Op(Assembler.IntToObject).Op(Assembler.Add);
			a.Str(",").Op(Assembler.Add);
			// 6 / 4 comes back as 1.5, so IntDivide leaves its result on the double stack, which
			// is why DoubleToObject follows it.
			a.LocalGet(0).Op(Assembler.ObjectToInt).Num(4).Op(Assembler.ObjectToInt).Op(Assembler.IntDivide).Op(Assembler.DoubleToObject).Op(Assembler.Add);
			a.Op(Assembler.Return);
			Assert.Equal("n=42.5,-1,1.5", Run(a, new Host()));
		}

		[Fact]
		public void ArrayMethodsKeepEveryElement()
		{
			ScriptArray a = new ScriptArray();
			a.push("a", "b", "c", "d");
			Assert.Equal("b,c,d", a.slice(1).join());
			// splice returns the removed "b" and puts "x" and "y" in its place.
			Assert.Equal("b", a.splice(1, 1, "x", "y").join());
			Assert.Equal("a,x,y,c,d", a.join());
			Assert.Equal("c,d", a.splice(3).join());
			a.unshift("u");
			Assert.Equal("u,a,x,y", a.join());
			Assert.Equal("y", ScriptConvert.toString(a.pop()));
			Assert.Equal("u", ScriptConvert.toString(a.shift()));
			Assert.Equal("a,x", a.join());
			// pop on an empty array gives the VM's undefined value, not null.
			Assert.Same(VirtualMachine.UndefinedValue, new ScriptArray().pop());
		}

		[Fact]
		public void FunctionCalledWithClosure()
		{
			// function makeAdder(n) { return function (x) { return x + n; }; }  return makeAdder(3)(4) + makeAdder(10)(4)
			Assembler a = new Assembler("closure.js").Locals(1);
			Assembler.Label makeAdder = a.NewLabel(), adder = a.NewLabel();
			// makeAdder(3) is stored in local 0 for later.
			a.Num(3).Func(makeAdder).CallFn(1).LocalSet(0);
			// The innermost call is makeAdder(10); the adder it returns is then called with 4,
			// giving 14.
			a.Num(4).Num(10).Func(makeAdder).CallFn(1).CallFn(1);
			// The stored adder over 3 gives 7, and 14 + 7 = 21, returned as a double.
			a.Num(4).LocalGet(0).CallFn(1).Op(Assembler.Add).Op(Assembler.Return);
			// Local 0 of makeAdder's scope holds n, and the adder closure captures that scope.
			a.Mark(makeAdder).Locals(1).Arg(0).LocalSet(0).Func(adder).Op(Assembler.Return);
			// x comes from the adder's own argument and n from the defining scope one level out.
			a.Mark(adder).Arg(0).OuterGet(1, 0).Op(Assembler.Add).Op(Assembler.Return);
			Assert.Equal(21.0, Run(a, new Host()));
		}

		[Fact]
		public void HostMethodAndPropertyThroughBinder()
		{
			// host.title = "T"; host.count = 5; return host.greet(host.title)
			Host host = new Host();
			Assembler a = new Assembler();
			// HostRef pushes the reference first, so Assign finds the value above it.
			a.HostRef("title").Str("T").Op(Assembler.Assign);
			a.HostRef("count").Num(5).Op(Assembler.Assign);
			a.HostGet("title").HostGet("greet").CallFn(1).Op(Assembler.Return);
			Assert.Equal("hi T", Run(a, host));
			// The double 5 ends up in the int field.
			Assert.Equal(5, host.count);
		}

		[Fact]
		public void HostEventFiresIntoScriptHandler()
		{
			// host.add_onPing(function (e) { e.sender.count = e.sender.count + 1; })
			Runtime.EventType = Runtime.EventTypes.Buffered;
			Host host = new Host();
			Assembler a = new Assembler();
			Assembler.Label handler = a.NewLabel();
			// Pop discards the add_ call's result, and ReturnVoid ends the module so that the
			// handler body below never runs at load.
			a.Func(handler).HostGet("add_onPing").CallFn(1).Op(Assembler.Pop).Op(Assembler.ReturnVoid);
			// Pushes the reference to e.sender.count before the new value, as Assign requires;
			// each Ping runs this once, so two pings give 2.
			a.Mark(handler).Arg(0).Get("sender").Ref("count");
			a.Arg(0).Get("sender").Get("count").Num(1).Op(Assembler.Add).Op(Assembler.Assign).Op(Assembler.ReturnVoid);
			Run(a, host);
			host.Ping();
			host.Ping();
			Assert.Equal(2, host.count);
		}

		[Fact]
		public void ThrownErrorCaughtByTryCatch()
		{
			// function f() { throw new TypeError("bad"); }  try { f(); return "no"; } catch (e) { return e + ""; }
			Assembler a = new Assembler();
			Assembler.Label f = a.NewLabel(), caught = a.NewLabel(), end = a.NewLabel();
			a.Try(caught, end).Func(f).CallFn(0).Op(Assembler.Pop).Op(Assembler.EndTry);
			a.Mark(end).Str("no").Op(Assembler.Return);
			// The caught error is on the object stack here, and adding "" converts it to
			// "TypeError: bad".
			a.Mark(caught).Str("").Op(Assembler.Add).Op(Assembler.Return);
			a.Mark(f).Str("bad").Op(Assembler.BuiltIn, Assembler.TypeErrorConstructor).New(1).Op(Assembler.Throw);
			Assert.Equal("TypeError: bad", Run(a, new Host()));
		}

		[Fact]
		public void UncaughtErrorReportsCodeAndLine()
		{
			Assembler a = new Assembler("tile.js").Line(7);
			a.Str("bad").Op(Assembler.BuiltIn, Assembler.TypeErrorConstructor).New(1).Op(Assembler.Throw);
			ScriptingRuntimeException e = RunFails(a);
			Assert.Equal(ScriptingRuntimeException.Code.ScriptException, e.code);
			Assert.Contains("TypeError: bad", e.Message);
			Assert.Equal("tile.js", e.state.sourceFile);
			Assert.Equal(7, e.state.lineNumber);
		}

		[Fact]
		public void BadCallsFail()
		{
			// host.describe(undefined): an undefined value cannot be passed as a host object
			Assembler a = new Assembler();
			// Host has no member named "nothing", so describe is passed an undefined value.
			a.HostGet("nothing").HostGet("describe").CallFn(1).Op(Assembler.Return);
			Assert.Equal(ScriptingRuntimeException.Code.TypeError, RunFails(a).code);
			// host.secret() has no [ScriptExport]
			a = new Assembler();
			a.HostGet("secret").CallFn(0).Op(Assembler.Return);
			Assert.Equal(ScriptingRuntimeException.Code.NotAFunction, RunFails(a).code);
		}
	}
}
