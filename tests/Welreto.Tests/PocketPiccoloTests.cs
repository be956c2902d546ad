/*
 * Tests node geometry, picking, input dispatch, activity timing and animation in the zoomable UI
 * library. Node puts a node's bounds at its local origin and places it with an offset, so every
 * position lives in the node's matrix. The canvas tests drive a 240×320 TestCanvas through its
 * protected mouse handlers and watch which node the events report. The activity tests call
 * ProcessActivities with chosen times so that steps can be counted exactly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using GARREREN.LORRILIO.PocketPiccolo;
using GARREREN.LORRILIO.PocketPiccolo.Activities;
using GARREREN.LORRILIO.PocketPiccolo.Events;
using GARREREN.LORRILIO.PocketPiccolo.Nodes;
using GARREREN.LORRILIO.PocketPiccolo.Util;
using Xunit;

namespace Welreto.Tests
{
	/// <summary>
	/// Rules of the zoomable-UI stand-in (stubs/PocketPiccolo) that the screens rest on: bounds
	/// through matrices, picking, bubbling, activity timing and cached representations. The
	/// canvas tests need a display (run under xvfb-run).
	/// </summary>
	public class PocketPiccoloTests
	{
		class TestCanvas : PCanvas
		{
			/// <summary>
			/// Exposes the protected mouse handlers so tests can press, move and release at chosen
			/// canvas points.
			/// </summary>
			public TestCanvas() { Size = new Size(240, 320); }
			public void Down(int x, int y) { OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)); }
			public void Move(int x, int y) { OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, x, y, 0)); }
			public void Up(int x, int y) { OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)); }
		}

		class PanCounter : PPanEventHandler
		{
			public float Panned;
			/// <summary>
			/// A drag starts only once the pointer is 15 pixels or more from where it was pressed.
			/// </summary>
			protected override bool ShouldStartDragInteraction(PInputEventArgs e) { return PUtil.DistanceBetweenPoints(MousePressedCanvasPoint, e.CanvasPosition) >= 15; }
			protected override void Pan(PInputEventArgs e) { Panned += e.Delta.Width; }
		}

		static PNode Node(float x, float y, float w, float h)
		{
			PNode n = new PNode();
			n.SetBounds(0, 0, w, h);
			n.SetOffset(x, y);
			return n;
		}

		[Fact]
		public void FullBounds_AreOwnAndChildrenBoundsMappedThroughTheMatrix()
		{
			PNode parent = Node(0, 0, 10, 10);
			parent.AddChild(Node(20, 0, 10, 10));
			PMatrix m = new PMatrix();
			m.ScaleBy(2);
			m.OffsetX = 5;
			m.OffsetY = 5;
			parent.Matrix = m;
			// In the parent's local coordinates: the child's 10×10 bounds moved by its offset of
			// 20.
			Assert.Equal(new RectangleF(20, 0, 10, 10), parent.UnionOfChildrenBounds);
			// Own bounds (0,0,10,10) joined with the child give (0,0,30,10); scale 2 and offset 5
			// map this to (5,5,60,20).
			Assert.Equal(new RectangleF(5, 5, 60, 20), parent.FullBounds);
			PLayer layer = new PLayer();
			layer.SetOffset(100, 0);
			layer.AddChild(parent);
			// The layer's offset of 100 is added on the way to global coordinates.
			Assert.Equal(new RectangleF(105, 5, 60, 20), parent.GlobalFullBounds);
			// The rectangle is in the coordinates of FullBounds: (60,20) falls inside (5,5,60,20),
			// while (70,20) is past its right edge at 65.
			Assert.True(parent.FullIntersects(new RectangleF(60, 20, 1, 1)));
			Assert.False(parent.FullIntersects(new RectangleF(70, 20, 1, 1)));
		}

		[Fact]
		public void Matrix_GetAndSetCopy_MatrixReferenceIsLive()
		{
			PNode a = new PNode(), b = new PNode();
			PMatrix shared = new PMatrix();
			shared.OffsetX = 7;
			a.Matrix = shared;
			b.Matrix = shared;
			shared.ScaleBy(3);
			shared.OffsetX = 9;
			// The setter copies the matrix, so later changes to shared reach neither node.
			Assert.Equal(7, a.OffsetX);
			Assert.Equal(1, b.Scale);
			PMatrix copy = a.Matrix;
			copy.OffsetY = 4;
			// The getter also returns a copy.
			Assert.Equal(0, a.OffsetY);
			a.MatrixReference.OffsetY = 4;
			// MatrixReference is the node's live matrix, and b keeps a copy of its own.
			Assert.Equal(4, a.OffsetY);
			Assert.Equal(0, b.OffsetY);
		}

		[Fact]
		public void Pick_TakesTheLastChildFirst_SkipsUnpickableAndClippedNodes()
		{
			TestCanvas canvas = new TestCanvas();
			PNode under = Node(0, 0, 100, 100), over = Node(50, 50, 100, 100);
			canvas.Layer.AddChild(under);
			canvas.Layer.AddChild(over);
			PClip clip = new PClip();
			clip.SetBounds(0, 0, 50, 50);
			clip.SetOffset(0, 200);
			PNode clipped = Node(0, 0, 200, 50);
			clip.AddChild(clipped);
			canvas.Layer.AddChild(clip);
			PNode picked = null;
			canvas.Camera.MouseDown += delegate(object sender, PInputEventArgs e) { picked = e.PickedNode; };

			// Children are tried from the last added down, so over, added after under, wins where
			// they overlap.
			canvas.Down(75, 75);
			Assert.Same(over, picked);
			over.Pickable = false;
			canvas.Down(75, 75);
			Assert.Same(under, picked);
			under.Visible = false;
			canvas.Down(75, 75);
			// With both nodes out of play, the camera itself is picked.
			Assert.Same(canvas.Camera, picked);
			canvas.Down(20, 220);
			// (20,220) lies in the clip, which is 50×50 at y 200, and in its child.
			Assert.Same(clipped, picked);
			canvas.Down(100, 220);
			// (100,220) is inside the child's 200-pixel width but outside the clip, so the child
			// is not picked.
			Assert.Same(canvas.Camera, picked);
		}

		[Fact]
		public void Input_BubblesUpUntilHandled_ListenersSeeEverything_ClickOnUpOverThePressedNode()
		{
			TestCanvas canvas = new TestCanvas();
			PNode parent = Node(0, 0, 200, 200), child = Node(10, 10, 50, 50);
			parent.AddChild(child);
			canvas.Layer.AddChild(parent);
			List<string> seen = new List<string>();
			// Handled stops bubbling, so the parent's MouseDown never runs; MouseUp is not handled
			// and reaches the parent.
			child.MouseDown += delegate(object sender, PInputEventArgs e) { seen.Add("child down"); e.Handled = true; };
			child.MouseUp += delegate(object sender, PInputEventArgs e) { seen.Add("child up"); };
			child.Click += delegate(object sender, PInputEventArgs e) { seen.Add("child click"); };
			parent.MouseDown += delegate(object sender, PInputEventArgs e) { seen.Add("parent down"); };
			parent.MouseUp += delegate(object sender, PInputEventArgs e) { seen.Add("parent up"); Assert.Same(parent, sender); };
			PanCounter pan = new PanCounter();
			parent.AddInputEventListener(pan);

			canvas.Down(20, 20);
			canvas.Up(21, 21);
			// The click follows the up because the release lands on the pressed node.
			Assert.Equal(new[] { "child down", "child up", "parent up", "child click" }, seen);
			// The listener on the parent saw the press even though the child handled it.
			Assert.Equal(20, pan.MousePressedCanvasPoint.X);

			seen.Clear();
			canvas.Down(20, 20);
			canvas.Move(30, 20);
			// 10 pixels from the press, under the 15-pixel threshold.
			Assert.False(pan.Dragging);
			canvas.Move(40, 20);
			Assert.True(pan.Dragging);
			canvas.Move(100, 20);
			// 70 is the distance from x 30, the last move before the drag began, to x 100.
			Assert.Equal(70, pan.Panned);
			canvas.Up(100, 20);
			Assert.False(pan.Dragging);
			// A release that ends a drag delivers no click.
			Assert.DoesNotContain("child click", seen);
		}

		[Fact]
		public void Activity_StepsFromStartEveryInterval_FinishesOnceWithoutAFurtherStep()
		{
			PActivityScheduler scheduler = new PRoot().ActivityScheduler;
			int steps = 0, finished = 0;
			PActivity a = new PActivity(50, 20, 1000);
			a.ActivityStepped = delegate { steps++; };
			a.ActivityFinished = delegate { finished++; };
			scheduler.AddActivity(a);
			// Steps fall every 20 from 1000. 999 is before the start, 1000, 1020 and 1040 step,
			// and 1010 is too soon. At 1050 the 50 have run out, so the activity finishes without
			// stepping, and at 1100 it is gone.
			foreach (long now in new long[] { 999, 1000, 1010, 1020, 1040, 1050, 1100 }) scheduler.ProcessActivities(now);
			Assert.Equal(3, steps);
			Assert.Equal(1, finished);

			// A first argument of -1 never runs out: even the jump to 1000000 is one more step,
			// not a finish.
			PActivity forever = new PActivity(-1, 20, 1000);
			steps = 0;
			finished = 0;
			forever.ActivityStepped = delegate { steps++; };
			forever.ActivityFinished = delegate { finished++; };
			scheduler.AddActivity(forever);
			foreach (long now in new long[] { 1000, 1020, 1000000 }) scheduler.ProcessActivities(now);
			Assert.Equal(3, steps);
			Assert.Equal(0, finished);
			// Terminating while it steps runs the finish once and removes the activity, so the
			// later ProcessActivities adds no step.
			forever.Terminate(TerminationBehavior.TerminateAndFinishIfStepping);
			Assert.Equal(1, finished);
			scheduler.ProcessActivities(2000000);
			Assert.Equal(3, steps);
		}

		[Fact]
		public void Animations_ZeroMsApplyAtOnce_OthersEndOnTheTargetBeforeFinishing()
		{
			PRoot root = new PRoot();
			PNode node = Node(0, 0, 10, 10);
			root.AddChild(node);
			// A 0 ms animation applies at once and returns no activity.
			Assert.Null(node.AnimateToPositionScaleRotation(10, 20, 2, 0, 0));
			Assert.Equal(10, node.OffsetX);
			Assert.Equal(2, node.Scale, 3);

			PActivity a = node.AnimateMatrixToBounds(100, 100, 40, 80, 300);
			Assert.NotNull(a);
			float atFinish = 0;
			a.ActivityFinished = delegate { atFinish = node.Scale; };
			// A time one second past now lies beyond the 300 ms end.
			root.ActivityScheduler.ProcessActivities(PUtil.CurrentTimeMillis + 1000);
			// ActivityFinished already sees the target scale of 4, which is 40 over the node's
			// width of 10, so the last value is set before finishing.
			Assert.Equal(4, atFinish, 3);
			Assert.Equal(100, node.OffsetX, 3);

			// terminated before its first step (as a view change does), it still ends on the target
			PActivity back = node.AnimateToPositionScaleRotation(0, 0, 1, 0, 300);
			bool finished = false;
			back.ActivityFinished = delegate { finished = true; };
			back.Terminate(TerminationBehavior.TerminateAndFinishIfStepping);
			Assert.True(finished);
			Assert.Equal(0, node.OffsetX, 3);
			Assert.Equal(1, node.Scale, 3);
		}
	}
}
