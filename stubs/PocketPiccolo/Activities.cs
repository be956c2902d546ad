// Stands in for the missing zoomable-UI library: its timed activities and their scheduler.
using System;
using System.Collections.Generic;
using GARREREN.LORRILIO.PocketPiccolo.Util;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Welreto.Tests")]

namespace GARREREN.LORRILIO.PocketPiccolo.Activities {
	public delegate void ActivityFinishedDelegate(PActivity activity);
	public delegate void ActivitySteppedDelegate(PActivity activity);

	public enum TerminationBehavior {
		TerminateWithoutFinishing,
		TerminateAndFinish,
		TerminateAndFinishIfStepping
	}

	/// <summary>
	/// Work spread over time (milliseconds of PUtil.CurrentTimeMillis): the first step comes at the
	/// start time, then one every StepInterval; once now >= start + duration it finishes without a
	/// further step. A duration of -1 never ends.
	/// </summary>
	public class PActivity {
		public ActivityFinishedDelegate ActivityFinished;
		public ActivitySteppedDelegate ActivityStepped;

		private long duration, startTime, lastStep;
		private bool startOnAdd, stepping, started;
		internal PActivityScheduler scheduler;

		public PActivity(long duration) : this(duration, 20, 0) {
			startOnAdd = true;
		}

		public PActivity(long duration, long stepInterval, long startTime) {
			this.duration = duration;
			StepInterval = stepInterval;
			this.startTime = startTime;
			Enabled = true;
		}

		public bool Enabled { get; set; }
		public long StepInterval { get; set; }
		public object Tag { get; set; }

		internal long Duration {
			get { return duration; }
		}

		/// <summary>Starts when the other activity's duration has passed.</summary>
		public void StartAfter(PActivity first) {
			startTime = first.startTime + first.duration;
			startOnAdd = false;
		}

		public void Terminate() {
			Terminate(TerminationBehavior.TerminateAndFinishIfStepping);
		}

		/// <summary>
		/// Takes the activity off its scheduler. TerminateAndFinishIfStepping finishes it, at once,
		/// when it has begun stepping or its start time has come while scheduled.
		/// </summary>
		public void Terminate(TerminationBehavior behavior) {
			bool due = stepping || (scheduler != null && Enabled && PUtil.CurrentTimeMillis >= startTime);
			if (scheduler != null) scheduler.RemoveActivity(this);
			stepping = false;
			if (behavior == TerminationBehavior.TerminateAndFinish || (behavior == TerminationBehavior.TerminateAndFinishIfStepping && due)) Finish();
		}

		// called by the scheduler when added
		internal void Added(long now) {
			if (startOnAdd) startTime = now;
			startOnAdd = false;
		}

		/// <summary>Steps or finishes as the time asks; false once finished.</summary>
		internal bool Process(long now) {
			if (now < startTime || !Enabled) return true;
			if (!stepping) {
				stepping = true;
				Start();
				Step(now);
			} else if (now - lastStep >= StepInterval && (duration == -1 || now < startTime + duration)) {
				Step(now);
			}
			if (duration != -1 && now >= startTime + duration) {
				stepping = false;
				if (scheduler != null) scheduler.RemoveActivity(this);
				Finish();
				return false;
			}
			return true;
		}

		private void Step(long now) {
			lastStep = now;
			OnStep(now - startTime);
			if (ActivityStepped != null) ActivityStepped(this);
		}

		private void Start() {
			started = true;
			OnStarted();
		}

		private void Finish() {
			if (!started) Start();
			OnFinished();
			if (ActivityFinished != null) ActivityFinished(this);
		}

		internal virtual void OnStarted() {
		}

		internal virtual void OnStep(long elapsed) {
		}

		internal virtual void OnFinished() {
		}
	}

	/// <summary>Moves a value from its start to its end over the duration, slow in and slow out.</summary>
	internal class PInterpolatingActivity : PActivity {
		private readonly Action start;
		private readonly Action<float> apply;

		internal PInterpolatingActivity(long duration, Action start, Action<float> apply) : base(duration) {
			this.start = start;
			this.apply = apply;
		}

		internal override void OnStarted() {
			start();
		}

		internal override void OnStep(long elapsed) {
			float t = Math.Min(1f, (float)elapsed / Duration);
			apply(t * t * (3 - 2 * t));
		}

		// the final value is in place before ActivityFinished runs
		internal override void OnFinished() {
			apply(1f);
		}
	}

	/// <summary>Steps the root's activities from a UI-thread timer.</summary>
	public class PActivityScheduler {
		private readonly List<PActivity> activities = new List<PActivity>();
		private System.Windows.Forms.Timer timer;
		private bool timerEnabled = true;

		public void AddActivity(PActivity activity) {
			AddActivity(activity, false);
		}

		/// <summary>processLast: stepped after the others of the same tick.</summary>
		public void AddActivity(PActivity activity, bool processLast) {
			if (activities.Contains(activity)) return;
			if (processLast) activities.Add(activity);
			else activities.Insert(0, activity);
			activity.scheduler = this;
			activity.Added(PUtil.CurrentTimeMillis);
		}

		public void RemoveActivity(PActivity activity) {
			if (activities.Remove(activity)) activity.scheduler = null;
		}

		/// <summary>Whether the timer runs (once started); off pauses every activity.</summary>
		public bool ActivityTimerEnabled {
			get { return timerEnabled; }
			set {
				timerEnabled = value;
				if (timer != null) timer.Enabled = value;
			}
		}

		/// <summary>Creates the timer; a second call does nothing.</summary>
		internal void Start() {
			if (timer != null) return;
			timer = new System.Windows.Forms.Timer();
			timer.Interval = 20;
			timer.Tick += delegate { ProcessActivities(PUtil.CurrentTimeMillis); };
			timer.Enabled = timerEnabled;
		}

		internal void ProcessActivities(long now) {
			foreach (PActivity activity in activities.ToArray()) {
				if (activity.scheduler == this) activity.Process(now);
			}
		}
	}
}
