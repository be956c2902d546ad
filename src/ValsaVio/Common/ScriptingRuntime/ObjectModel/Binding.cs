/*
 * Defines how a program wraps a target object as a ScriptObject.
 */
using System;
using ValsaVio.Runtime;

namespace ValsaVio.Common.ScriptingRuntime.ObjectModel
{
	internal interface Binding
	{
		ScriptObject CreateScriptObject(Program program, Object target);
	}
}
