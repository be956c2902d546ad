/*
 * Collects runtime statistics for the programs of a Runtime: per-program timers read from the
 * performance counter, binding cache hit and miss counts, and opcode tallies, and writes them as
 * text files on request. Timed sections are bracketed by PushMeasurement and PopMeasurement, which
 * share one stack and one stopWatch, so each Measurement is charged only for time spent while it
 * is on top. Intervals are added only after StartMeasurements has been called for the program.
 * Report writes five files under directory and then calls Reset. Most methods carry
 * Conditional("SR_STATS"), so calls to them are dropped from callers compiled without that symbol.
 */
using System.Collections;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ValsaVio.Common.ScriptingRuntime
{
	public class Stats
	{
		const string PerfDLL = @"coredll.dll";
		public Runtime runtime;

		/// <summary>
		/// Output folder for Report; file names are appended to it directly, so it has to end with
		/// a path separator, as the default does.
		/// </summary>
		public static string directory = @"\";

		[DllImport(PerfDLL)]
		private static extern bool QueryPerformanceCounter(ref long lpPerformanceCount);

		[DllImport(PerfDLL)]
		private static extern bool QueryPerformanceFrequency(ref long lpFrequency);

		/// <summary>
		/// _Count is not a measure; it sizes the measurements array and bounds the report loops.
		/// Each other value is also the index of its Measurement.
		/// </summary>
		public enum Measureable
		{
			Total,
			VM,
			Binding,
			Reflection,
			Invoke,
			Host,
			Client1,
			Client2,
			Client3,
			Client4,
			Client5,
			Client6,
			Client7,
			Client8,
			Client9,
			Client10,
			Client11,
			Client12,
			_Count
		}

		internal class Measurement
		{
			public Measureable m;
			public Program program;
			/// <summary>
			/// Accumulated performance counter ticks, not milliseconds; ConvertToSecondsString
			/// divides by the counter frequency.
			/// </summary>
			public long elapsed = 0;
		}

		internal class ProgramStats
		{
			internal bool enableMeasurements;
			internal int typeBindingHits = 0;
			internal int typeBindingMisses = 0;
			internal int instanceBindingHits = 0;
			internal int instanceBindingMisses = 0;
			internal Measurement[] measurements = new Measurement[(int)Measureable._Count];
			
			public ProgramStats(Program program)
			{
				// One Measurement per Measureable value, stored at the index equal to the enum
				// value so that measurements[(int)m] finds it.
				for (int i=0; i<measurements.Length; i++)
				{
					measurements[i] = new Measurement();
					measurements[i].program = program;
					measurements[i].m = (Measureable) i;
				}
			}
		}

		public Stats(Runtime runtime)
		{
			this.runtime = runtime;
			// Reset reads runtime.programs, so the runtime must already have its program list when
			// Stats is built.
			Reset();
		}

		int[] opcodeTally;
		int[,] opcodePair;
		int lastOpcodeIndex = -1;
		ArrayList instructionsPerProgram;
		Stack stack;

		public void Reset()
		{
			opcodeTally = new int[256];
			opcodePair = new int[256,256];
			instructionsPerProgram = new ArrayList();
			stack = new Stack();
			// A fresh ProgramStats drops each program's timers and hit counts, and its
			// enableMeasurements starts false, so StartMeasurements has to be called again after a
			// Reset or Report.
			foreach (Program program in runtime.programs)
				program.stats = new ProgramStats(program);
		}

		[Conditional("SR_STATS")]
        internal void RecordBindingHitOrMiss(Program program, bool hit)
        {
			if (hit)
				program.stats.typeBindingHits++;
			else
				program.stats.typeBindingMisses++;
        }

		long stopWatch;

		[Conditional("SR_STATS")]
        public void PushMeasurement(Program program, Measureable m)
		{
			if (stack == null)
				return;
	
			long now = 0;
			QueryPerformanceCounter(ref now);

			long interval = 0;
			// Example: Push Total at tick 0, Push VM at 10, Pop VM at 25 and Pop Total at 30
			// leaves VM with 15 and Total with 10 + 5 = 15, because the time spent under VM is not
			// counted for Total.
			if (stack.Count > 0)
			{
				Measurement measurement = stack.Peek() as Measurement;
				interval = now - stopWatch;
				// Whether the interval is added depends on the program passed in, even when the
				// measurement on top belongs to another program.
				if (program.stats.enableMeasurements)
					measurement.elapsed += interval;
			}
			stack.Push(program.stats.measurements[(int)m]);
			stopWatch = now;
        }

		[Conditional("SR_STATS")]
		public void PopMeasurement(Program program, Measureable m)
                {
			if (stack == null)
				return;

                        // Push and Pop must nest: the popped measurement has to match the program
                        // and Measureable given, which is checked only in debug builds.
                        Debug.Assert(stack.Count > 0);
			Measurement measurement = stack.Pop() as Measurement;
                        Debug.Assert(measurement.program == program);
			Debug.Assert(measurement.m == m);
			
			long now = 0;
			QueryPerformanceCounter(ref now);

			long interval = now - stopWatch;
			if (program.stats.enableMeasurements)
				measurement.elapsed += interval;
			stopWatch = now;
		}

		[Conditional("SR_STATS")]
		public void SetMeasurement(Program program, Measureable m, long ms)
                {
			long freq = 0;
			QueryPerformanceFrequency(ref freq);
			// Converts milliseconds to counter ticks and overwrites any accumulated time; with a
			// frequency of 1,000,000, ms 250 gives 250,000 ticks.
			program.stats.measurements[(int)m].elapsed = (ms * freq) / 1000;
		}

		public void StartMeasurements(Program program)
		{
			program.stats.enableMeasurements = true;
		}

		public void StopMeasurements(Program program)
		{
			program.stats.enableMeasurements = false;
		}

		static string ConvertToSecondsString(long elapsed)
		{
			long freq = 0;
			QueryPerformanceFrequency(ref freq);
			// With that frequency, 250,000 ticks prints as "0.250".
			double seconds = (double) (elapsed) / (double) (freq);
			return string.Format("{0:0.000}", seconds);
		}
	
		[Conditional("SR_STATS")]
		public void Report(string name)
		{
			// Expects every PushMeasurement to have been popped before reporting.
			Debug.Assert(stack.Count == 0);
			
			if (!Directory.Exists(directory))
				Directory.CreateDirectory(directory);

			using (StreamWriter fileWriter = new StreamWriter(directory + name + "_OpcodeTally.txt"))
				for (int i=0; i<256; i++ )
					if (opcodeTally[i] != 0)
						fileWriter.WriteLine(((Opcode) (byte) i).ToString() + "\t" + opcodeTally[i]);
			
			using (StreamWriter fileWriter = new StreamWriter(directory+ name + "_OpcodePairs.txt"))
				for (int i=0; i<256; i++)
				{
					// Pairs whose first or second opcode value is 228 are left out of this file.
					if (i == 228) continue;
					for (int j=0; j<256; j++)
					{
						if (j == 228) continue;
						if (opcodePair[i,j] != 0)
							fileWriter.WriteLine(((Opcode) (byte) i).ToString() + "\t" + 
												 ((Opcode) (byte) j).ToString() + "\t" +
												 opcodePair[i,j]);
					}
				}
			
			using (StreamWriter fileWriter = new StreamWriter(directory + name + "_OpcodesPerProgram.txt"))
				foreach (Program program in runtime.programs)
					for (int i=0; i<instructionsPerProgram.Count; i++)
						fileWriter.WriteLine(program.name + "\t" + instructionsPerProgram[i]);

			// A fixed-width table: a 20-character name column, then one 12-character column per
			// Measureable holding seconds.
			using (StreamWriter fileWriter = new StreamWriter(directory + name + "_ProgramTimers.txt"))
			{
				fileWriter.Write(string.Format("{0}", "Tile").PadRight(20));
				for (int i = 0; i < (int)Measureable._Count; i++)
					fileWriter.Write(string.Format("{0}", (Measureable) i).PadRight(12));
				fileWriter.WriteLine();
				foreach (Program program in runtime.programs)
				{
					fileWriter.Write(string.Format("{0}", program.name).PadRight(20));
					for (int m = 0; m < (int)Measureable._Count; m++)
					fileWriter.Write(ConvertToSecondsString(program.stats.measurements[m].elapsed).PadRight(12));
					fileWriter.WriteLine();
				}
			}

			using (StreamWriter fileWriter = new StreamWriter(directory + name + "_BindingCache.txt"))
			
				foreach (Program program in runtime.programs)
				{
					fileWriter.WriteLine(string.Format("{0}\t{1}\t{2}", program.name.PadRight(12), "type hits".PadRight(12), program.stats.typeBindingHits));
					fileWriter.WriteLine(string.Format("{0}\t{1}\t{2}", program.name.PadRight(12), "type misses".PadRight(12), program.stats.typeBindingMisses));
					fileWriter.WriteLine(string.Format("{0}\t{1}\t{2}", program.name.PadRight(12), "instance hits".PadRight(12), program.stats.instanceBindingHits));
					fileWriter.WriteLine(string.Format("{0}\t{1}\t{2}", program.name.PadRight(12), "instance misses".PadRight(12), program.stats.instanceBindingMisses));
				}
			
			// Reporting clears all statistics, so each report covers only the period since the
			// last Reset.
			Reset();
		}
	}
}
