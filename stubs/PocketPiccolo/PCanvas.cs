// Stands in for the missing zoomable-UI library: its layer, root, camera and Windows Forms canvas.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using GARREREN.LORRILIO.PocketPiccolo.Activities;
using GARREREN.LORRILIO.PocketPiccolo.Events;
using GARREREN.LORRILIO.PocketPiccolo.Util;
using UPointF = GARREREN.LORRILIO.PocketPiccolo.Util.PointF;

namespace GARREREN.LORRILIO.PocketPiccolo {
	/// <summary>A child of the root that cameras paint and pick.</summary>
	public class PLayer : PNode {
	}

	/// <summary>Top of the scene graph: runs the activities and hands damage to the canvases.</summary>
	public class PRoot : PNode {
		private readonly PActivityScheduler scheduler = new PActivityScheduler();
		internal readonly List<PCanvas> canvases = new List<PCanvas>();

		public PActivityScheduler ActivityScheduler {
			get { return scheduler; }
		}

		public bool AddActivity(PActivity activity) {
			scheduler.AddActivity(activity);
			return true;
		}

		/// <summary>Starts the activity timer (on the calling UI thread); safe to call twice.</summary>
		public void Initialize() {
			scheduler.Start();
		}

		public override void RepaintFrom(RectangleF bounds, PNode childOrThis) {
			foreach (PCanvas canvas in canvases.ToArray()) canvas.Repaint();
		}
	}

	/// <summary>
	/// Looks at its layers through the view matrix (global to camera coordinates); later layers
	/// are painted on top and picked first.
	/// </summary>
	public class PCamera : PNode {
		private readonly List<PLayer> layers = new List<PLayer>();
		private readonly PMatrix viewMatrix = new PMatrix();

		public void AddLayer(PLayer layer) {
			layers.Add(layer);
			InvalidatePaint();
		}

		public void RemoveLayer(int index) {
			layers.RemoveAt(index);
			InvalidatePaint();
		}

		public PMatrix ViewMatrix {
			get { return viewMatrix.Clone(); }
		}

		public float ViewScale {
			get { return viewMatrix.Scale; }
		}

		public UPointF ViewOffset {
			get { return new UPointF(viewMatrix.OffsetX, viewMatrix.OffsetY); }
		}

		/// <summary>The camera's bounds in global coordinates.</summary>
		public RectangleF ViewBounds {
			get { return viewMatrix.InverseTransform(Bounds); }
		}

		/// <summary>Moves the view by (dx, dy) global units.</summary>
		public void TranslateViewBy(float dx, float dy) {
			viewMatrix.TranslateBy(dx, dy);
			InvalidatePaint();
		}

		/// <summary>Global (view) coordinates to camera coordinates.</summary>
		public RectangleF ViewToLocal(RectangleF viewRect) {
			return viewMatrix.Transform(viewRect);
		}

		/// <summary>Centres the rectangle (global) in the camera, scaled to fit when asked.</summary>
		public PActivity AnimateViewToCenterBounds(RectangleF globalBounds, bool shouldScaleToFit, long duration) {
			RectangleF b = Bounds;
			float s = shouldScaleToFit ? Math.Min(b.Width / globalBounds.Width, b.Height / globalBounds.Height) : ViewScale;
			float cx = globalBounds.X + globalBounds.Width / 2, cy = globalBounds.Y + globalBounds.Height / 2;
			return AnimateViewToMatrix(PMatrix.FromPositionScaleRotation(b.X + b.Width / 2 - s * cx, b.Y + b.Height / 2 - s * cy, s, 0), duration);
		}

		/// <summary>Pans, without zooming, just far enough that the rectangle (global) is in view.</summary>
		public PActivity AnimateViewToPanToBounds(RectangleF globalBounds, long duration) {
			RectangleF v = ViewBounds;
			PMatrix target = viewMatrix.Clone();
			target.TranslateBy(-PanDelta(v.Left, v.Right, globalBounds.Left, globalBounds.Right), -PanDelta(v.Top, v.Bottom, globalBounds.Top, globalBounds.Bottom));
			return AnimateViewToMatrix(target, duration);
		}

		// shift of the view [v0, v1] that brings [r0, r1] inside it (centred when it is larger)
		private static float PanDelta(float v0, float v1, float r0, float r1) {
			if (r1 - r0 > v1 - v0) return (r0 + r1) / 2 - (v0 + v1) / 2;
			if (r0 < v0) return r0 - v0;
			if (r1 > v1) return r1 - v1;
			return 0;
		}

		public PActivity AnimateViewToMatrix(PMatrix destination, long duration) {
			PMatrix target = destination.Clone();
			if (duration <= 0) {
				SetViewMatrix(target);
				return null;
			}
			PMatrix from = null;
			PActivity a = new PInterpolatingActivity(duration,
				delegate { from = viewMatrix.Clone(); },
				delegate(float t) { SetViewMatrix(PMatrix.Lerp(from, target, t)); });
			PRoot root = Root;
			if (root != null) root.AddActivity(a);
			return a;
		}

		private void SetViewMatrix(PMatrix m) {
			viewMatrix.SetTo(m);
			InvalidatePaint();
		}

		/// <summary>Fills the background, then paints the layers under the view matrix, clipped to the bounds.</summary>
		protected override void Paint(PPaintContext paintContext) {
			base.Paint(paintContext);
			using (Region clip = new Region(Bounds)) paintContext.PushClip(clip);
			paintContext.PushTransform(viewMatrix);
			foreach (PLayer layer in layers.ToArray()) layer.FullPaint(paintContext);
			paintContext.PopTransform(viewMatrix);
			paintContext.PopClip();
		}

		/// <summary>Picks through the layers, top first; a miss on every layer picks the camera.</summary>
		public override bool FullPick(PPickPath pickPath) {
			if (!Visible || !FullIntersects(pickPath.PickBounds)) return false;
			pickPath.PushNode(this);
			pickPath.PushMatrix(MatrixReference);
			pickPath.PushMatrix(viewMatrix);
			for (int i = layers.Count - 1; i >= 0; i--) if (layers[i].FullPick(pickPath)) return true;
			pickPath.PopMatrix(viewMatrix);
			if (PickAfterChildren(pickPath)) return true;
			pickPath.PopMatrix(MatrixReference);
			pickPath.PopNode(this);
			return false;
		}

		/// <summary>Renders what the camera shows into a bitmap of the given size.</summary>
		public Image ToImage(int width, int height) {
			Bitmap image = new Bitmap(width, height);
			PRoot root = Root;
			if (root != null) root.ValidateLayout();
			using (Graphics g = Graphics.FromImage(image)) FullPaint(new PPaintContext(g, 1));
			return image;
		}
	}

	/// <summary>
	/// Windows Forms control showing a camera: paints double-buffered, and turns mouse down, move
	/// and up into picks and dispatched input, still raising the Windows Forms events.
	/// </summary>
	public class PCanvas : Control {
		private readonly PRoot root = new PRoot();
		private readonly PCamera camera = new PCamera();
		private readonly PLayer layer = new PLayer();
		private List<PNode> pressPath;
		private UPointF lastPosition;
		private bool painting;

		public PCanvas() {
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			root.AddChild(camera);
			root.AddChild(layer);
			camera.AddLayer(layer);
			root.canvases.Add(this);
		}

		public PCamera Camera {
			get { return camera; }
		}

		public PRoot Root {
			get { return root; }
		}

		public PLayer Layer {
			get { return layer; }
		}

		// damage from the scene; the whole control is repainted
		internal void Repaint() {
			if (!painting && IsHandleCreated) Invalidate();
		}

		protected override void OnPaint(PaintEventArgs e) {
			painting = true;
			try {
				root.ValidateLayout();
				camera.FullPaint(new PPaintContext(e.Graphics, 1));
			} finally {
				painting = false;
			}
			base.OnPaint(e);
		}

		protected override void OnSizeChanged(EventArgs e) {
			camera.SetBounds(0, 0, ClientSize.Width, ClientSize.Height);
			base.OnSizeChanged(e);
		}

		protected override bool IsInputKey(Keys keyData) {
			switch (keyData & Keys.KeyCode) {
			case Keys.Left: case Keys.Right: case Keys.Up: case Keys.Down: case Keys.Enter:
				return true;
			}
			return base.IsInputKey(keyData);
		}

		// nodes from the camera down to the node under (x, y)
		private List<PNode> PickAt(int x, int y) {
			PPickPath path = new PPickPath(new RectangleF(x, y, 1, 1));
			camera.FullPick(path);
			return new List<PNode>(path.Nodes);
		}

		/// <summary>From the picked node up the path; a handled input reaches only the listeners further up.</summary>
		private static void Dispatch(List<PNode> path, PInputEventArgs e, UPointF position, SizeF delta) {
			if (path.Count == 0) return;
			e.CanvasPosition = position;
			e.Delta = delta;
			e.PickedNode = path[path.Count - 1];
			for (int i = path.Count - 1; i >= 0; i--) path[i].DispatchInput(e);
		}

		protected override void OnMouseDown(MouseEventArgs e) {
			pressPath = PickAt(e.X, e.Y);
			lastPosition = new UPointF(e.X, e.Y);
			Dispatch(pressPath, new PInputEventArgs(this, e, PInputType.MouseDown), lastPosition, SizeF.Empty);
			base.OnMouseDown(e);
		}

		protected override void OnMouseMove(MouseEventArgs e) {
			if (pressPath != null) {
				UPointF p = new UPointF(e.X, e.Y);
				SizeF delta = new SizeF((p.X - lastPosition.X) / camera.ViewScale, (p.Y - lastPosition.Y) / camera.ViewScale);
				lastPosition = p;
				Dispatch(pressPath, new PInputEventArgs(this, e, PInputType.MouseDrag), p, delta);
			}
			base.OnMouseMove(e);
		}

		/// <summary>The up goes to the path of the press; a click follows when it ends over the pressed node.</summary>
		protected override void OnMouseUp(MouseEventArgs e) {
			List<PNode> path = pressPath;
			pressPath = null;
			if (path != null) {
				UPointF p = new UPointF(e.X, e.Y);
				SizeF delta = new SizeF((p.X - lastPosition.X) / camera.ViewScale, (p.Y - lastPosition.Y) / camera.ViewScale);
				Dispatch(path, new PInputEventArgs(this, e, PInputType.MouseUp), p, delta);
				List<PNode> over = PickAt(e.X, e.Y);
				if (path.Count > 0 && over.Count > 0 && over[over.Count - 1] == path[path.Count - 1]) Dispatch(path, new PInputEventArgs(this, e, PInputType.Click), p, SizeF.Empty);
			}
			base.OnMouseUp(e);
		}
	}
}
