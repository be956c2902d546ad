// Stands in for the missing zoomable-UI library: its scene-graph node.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using GARREREN.LORRILIO.PocketPiccolo.Activities;
using GARREREN.LORRILIO.PocketPiccolo.Events;
using GARREREN.LORRILIO.PocketPiccolo.Util;
using UPointF = GARREREN.LORRILIO.PocketPiccolo.Util.PointF;

namespace GARREREN.LORRILIO.PocketPiccolo {
	public delegate void PInputEventHandler(object sender, PInputEventArgs e);

	/// <summary>
	/// Node of the scene graph: local bounds, a matrix to its parent's frame, and children painted
	/// in order (the last on top). Enumerating a node gives its children.
	/// </summary>
	public class PNode : IEnumerable {
		protected RectangleF bounds;
		private PNode parent;
		private readonly List<PNode> children = new List<PNode>();
		private readonly PMatrix matrix = new PMatrix();
		private readonly List<PBasicInputEventHandler> listeners = new List<PBasicInputEventHandler>();
		private bool visible = true, pickable = true, childrenPickable = true, boundsContainsChildren;
		private Brush brush;
		private bool layoutInvalid, childLayoutInvalid, layingOut;
		private Bitmap cache;
		private RectangleF cacheBounds;

		public event PInputEventHandler MouseDown;
		public event PInputEventHandler MouseUp;
		public event PInputEventHandler Click;

		public object Tag { get; set; }

		public IEnumerator GetEnumerator() {
			return children.GetEnumerator();
		}

		#region Bounds
		public RectangleF Bounds {
			get { return bounds; }
			set { SetBounds(value.X, value.Y, value.Width, value.Height); }
		}

		public float X {
			get { return bounds.X; }
			set { SetBounds(value, bounds.Y, bounds.Width, bounds.Height); }
		}

		public float Y {
			get { return bounds.Y; }
			set { SetBounds(bounds.X, value, bounds.Width, bounds.Height); }
		}

		// The callers read sizes right after building a node: a pending layout runs first.
		public float Width {
			get { if (!layingOut) ValidateLayout(); return bounds.Width; }
			set { SetBounds(bounds.X, bounds.Y, value, bounds.Height); }
		}

		public float Height {
			get { if (!layingOut) ValidateLayout(); return bounds.Height; }
			set { SetBounds(bounds.X, bounds.Y, bounds.Width, value); }
		}

		/// <summary>
		/// Stores the new local bounds, calls InternalUpdateBounds, then marks this node and its
		/// parent for layout (not this node while it lays out) and repaints.
		/// </summary>
		public bool SetBounds(float x, float y, float width, float height) {
			if (bounds.X == x && bounds.Y == y && bounds.Width == width && bounds.Height == height) return false;
			bounds = new RectangleF(x, y, width, height);
			InternalUpdateBounds(x, y, width, height);
			InvalidateLayout();
			GeometryChanged();
			return true;
		}

		protected virtual void InternalUpdateBounds(float x, float y, float width, float height) {
		}

		public virtual void StartResizeBounds() {
		}

		public virtual void EndResizeBounds() {
		}

		/// <summary>When set, the bounds grow to cover the children as they are added or change.</summary>
		public bool BoundsContainsChildren {
			get { return boundsContainsChildren; }
			set { boundsContainsChildren = value; FitBoundsToChildren(); }
		}

		private void FitBoundsToChildren() {
			if (!boundsContainsChildren) return;
			RectangleF r = PUtil.UnionOfRectangles(bounds, UnionOfChildrenBounds);
			if (r != bounds) SetBounds(r.X, r.Y, r.Width, r.Height);
		}

		/// <summary>Own bounds and the children's full bounds, in parent coordinates.</summary>
		public RectangleF FullBounds {
			get { return ComputeFullBounds(); }
		}

		public virtual RectangleF ComputeFullBounds() {
			RectangleF r = PUtil.UnionOfRectangles(bounds, UnionOfChildrenBounds);
			return r.IsEmpty ? r : LocalToParent(r);
		}

		/// <summary>Children's full bounds, in local coordinates.</summary>
		public RectangleF UnionOfChildrenBounds {
			get {
				RectangleF r = RectangleF.Empty;
				foreach (PNode child in children) r = PUtil.UnionOfRectangles(r, child.FullBounds);
				return r;
			}
		}

		public RectangleF GlobalBounds {
			get { return LocalToGlobal(bounds); }
		}

		public RectangleF GlobalFullBounds {
			get { return parent != null ? parent.LocalToGlobal(FullBounds) : FullBounds; }
		}

		public bool FullIntersects(RectangleF parentBounds) {
			return PUtil.RectanglesIntersect(FullBounds, parentBounds);
		}
		#endregion

		#region Matrix
		/// <summary>A copy of the matrix; setting copies the values in.</summary>
		public PMatrix Matrix {
			get { return matrix.Clone(); }
			set { matrix.SetTo(value); GeometryChanged(); }
		}

		public PMatrix MatrixReference {
			get { return matrix; }
		}

		public float OffsetX {
			get { return matrix.OffsetX; }
			set { matrix.OffsetX = value; GeometryChanged(); }
		}

		public float OffsetY {
			get { return matrix.OffsetY; }
			set { matrix.OffsetY = value; GeometryChanged(); }
		}

		public void SetOffset(float x, float y) {
			matrix.OffsetX = x;
			matrix.OffsetY = y;
			GeometryChanged();
		}

		/// <summary>Uniform scale of the matrix; setting keeps offset and rotation.</summary>
		public float Scale {
			get { return matrix.Scale; }
			set { matrix.ScaleBy(value / matrix.Scale); GeometryChanged(); }
		}

		public UPointF LocalToParent(UPointF point) {
			return matrix.Transform(point);
		}

		public RectangleF LocalToParent(RectangleF rect) {
			return matrix.Transform(rect);
		}

		public RectangleF LocalToGlobal(RectangleF rect) {
			for (PNode n = this; n != null; n = n.parent) rect = n.matrix.Transform(rect);
			return rect;
		}

		public RectangleF GlobalToLocal(RectangleF rect) {
			if (parent != null) rect = parent.GlobalToLocal(rect);
			return matrix.InverseTransform(rect);
		}
		#endregion

		#region Tree
		public PNode Parent {
			get { return parent; }
		}

		public PRoot Root {
			get {
				PNode n = this;
				while (n.parent != null) n = n.parent;
				return n as PRoot;
			}
		}

		public void AddChild(PNode child) {
			AddChild(children.Count, child);
		}

		/// <summary>Inserts at index, taking the child from its former parent.</summary>
		public void AddChild(int index, PNode child) {
			if (child.parent != null) {
				if (child.parent == this && children.IndexOf(child) < index) index--;
				child.RemoveFromParent();
			}
			children.Insert(index, child);
			child.parent = this;
			if (child.layoutInvalid || child.childLayoutInvalid) ChildLayoutInvalidated();
			InvalidateLayout();
			FitBoundsToChildren();
		}

		public void RemoveChild(PNode child) {
			if (!children.Remove(child)) return;
			child.parent = null;
			InvalidateLayout();
		}

		public void RemoveAllChildren() {
			foreach (PNode child in children) child.parent = null;
			children.Clear();
			InvalidateLayout();
		}

		public void RemoveFromParent() {
			if (parent != null) parent.RemoveChild(this);
		}

		/// <summary>Puts the replacement at this node's place in its parent.</summary>
		public void ReplaceWith(PNode replacement) {
			PNode p = parent;
			if (p == null) return;
			int index = p.children.IndexOf(this);
			p.RemoveChild(this);
			p.AddChild(index, replacement);
		}

		public PNode GetChild(int index) {
			return children[index];
		}

		public int ChildrenCount {
			get { return children.Count; }
		}

		public List<PNode> ChildrenReference {
			get { return children; }
		}

		public bool IsAncestorOf(PNode node) {
			for (PNode n = node.parent; n != null; n = n.parent) if (n == this) return true;
			return false;
		}

		public void MoveToFront() {
			if (parent != null) parent.AddChild(parent.children.Count, this);
		}

		public void MoveToBack() {
			if (parent != null) parent.AddChild(0, this);
		}
		#endregion

		#region State
		public bool Visible {
			get { return visible; }
			set { if (visible != value) { visible = value; InvalidatePaint(); } }
		}

		public bool Pickable {
			get { return pickable; }
			set { pickable = value; }
		}

		public bool ChildrenPickable {
			get { return childrenPickable; }
			set { childrenPickable = value; }
		}

		public Brush Brush {
			get { return brush; }
			set { brush = value; InvalidatePaint(); }
		}
		#endregion

		#region Layout and repaint
		// bounds or matrix changed: the parent lays out again and the screen repaints
		private void GeometryChanged() {
			if (parent != null) {
				parent.InvalidateLayout();
				parent.FitBoundsToChildren();
			}
			InvalidatePaint();
		}

		public void InvalidateLayout() {
			if (layingOut) return;
			layoutInvalid = true;
			if (parent != null) parent.ChildLayoutInvalidated();
			InvalidatePaint();
		}

		private void ChildLayoutInvalidated() {
			for (PNode n = this; n != null && !n.childLayoutInvalid; n = n.parent) n.childLayoutInvalid = true;
			InvalidatePaint();
		}

		/// <summary>Lays out the invalid nodes of this subtree, children before their parent.</summary>
		public void ValidateLayout() {
			for (int pass = 0; pass < 10 && (layoutInvalid || childLayoutInvalid); pass++) ValidateLayoutOnce();
		}

		private void ValidateLayoutOnce() {
			if (childLayoutInvalid) {
				childLayoutInvalid = false;
				foreach (PNode child in children.ToArray()) child.ValidateLayoutOnce();
			}
			if (layoutInvalid) {
				layoutInvalid = false;
				layingOut = true;
				try {
					LayoutChildren();
				} finally {
					layingOut = false;
				}
			}
		}

		public virtual void LayoutChildren() {
		}

		public void InvalidatePaint() {
			RepaintFrom(bounds, this);
		}

		/// <summary>
		/// Passes the damage up to the root, which invalidates its canvases; a change below a node
		/// drops its cached picture, which no longer shows its subtree.
		/// </summary>
		public virtual void RepaintFrom(RectangleF bounds, PNode childOrThis) {
			if (childOrThis != this) ClearCachedRepresentation();
			if (parent != null) parent.RepaintFrom(LocalToParent(bounds), this);
		}
		#endregion

		#region Paint
		/// <summary>Paints this node and its children under its matrix; nothing when invisible or scaled to nothing.</summary>
		public virtual void FullPaint(PPaintContext paintContext) {
			if (!visible || !matrix.IsInvertible) return;
			paintContext.PushTransform(matrix);
			if (cache != null) {
				paintContext.Graphics.DrawImage(cache, cacheBounds, new RectangleF(0, 0, cache.Width, cache.Height), null);
			} else {
				Paint(paintContext);
				foreach (PNode child in children.ToArray()) child.FullPaint(paintContext);
				PaintAfterChildren(paintContext);
			}
			paintContext.PopTransform(matrix);
		}

		/// <summary>Fills the bounds with the brush, when there is one.</summary>
		protected virtual void Paint(PPaintContext paintContext) {
			if (brush != null) paintContext.Graphics.FillRectangle(brush, bounds);
		}

		protected virtual void PaintAfterChildren(PPaintContext paintContext) {
		}

		/// <summary>Paints this node and its subtree, without its own matrix, into g.</summary>
		internal void PaintLocal(Graphics g, float scale) {
			PPaintContext pc = new PPaintContext(g, scale);
			Paint(pc);
			foreach (PNode child in children.ToArray()) child.FullPaint(pc);
			PaintAfterChildren(pc);
		}

		/// <summary>
		/// Draws the subtree into a bitmap at the given scale; the bitmap is painted in its place
		/// until ClearCachedRepresentation.
		/// </summary>
		public void CacheRepresentation(float scale) {
			ClearCachedRepresentation();
			ValidateLayout();
			RectangleF r = PUtil.UnionOfRectangles(bounds, UnionOfChildrenBounds);
			int w = (int)Math.Ceiling(r.Width * scale), h = (int)Math.Ceiling(r.Height * scale);
			if (w <= 0 || h <= 0) return;
			Bitmap b = new Bitmap(w, h);
			using (Graphics g = Graphics.FromImage(b)) {
				g.ScaleTransform(scale, scale);
				g.TranslateTransform(-r.X, -r.Y);
				PaintLocal(g, scale);
			}
			cache = b;
			cacheBounds = r;
			InvalidatePaint();
		}

		public void ClearCachedRepresentation() {
			if (cache == null) return;
			cache.Dispose();
			cache = null;
			InvalidatePaint();
		}

		public bool RepresentationCached {
			get { return cache != null; }
		}
		#endregion

		#region Pick
		/// <summary>
		/// Pushes this node, tries Pick, then the children from the top one down, then
		/// PickAfterChildren; on a miss the path is left as it was.
		/// </summary>
		public virtual bool FullPick(PPickPath pickPath) {
			if (!visible || (!pickable && !childrenPickable) || !FullIntersects(pickPath.PickBounds)) return false;
			pickPath.PushNode(this);
			pickPath.PushMatrix(matrix);
			if (pickable && Pick(pickPath)) return true;
			if (childrenPickable) {
				for (int i = children.Count - 1; i >= 0; i--) if (children[i].FullPick(pickPath)) return true;
			}
			if (pickable && PickAfterChildren(pickPath)) return true;
			pickPath.PopMatrix(matrix);
			pickPath.PopNode(this);
			return false;
		}

		protected virtual bool Pick(PPickPath pickPath) {
			return false;
		}

		protected virtual bool PickAfterChildren(PPickPath pickPath) {
			return PUtil.RectanglesIntersect(bounds, pickPath.PickBounds);
		}
		#endregion

		#region Input
		public void AddInputEventListener(PBasicInputEventHandler listener) {
			listeners.Add(listener);
		}

		/// <summary>Raises this node's event of the input's kind unless handled; listeners see every input.</summary>
		internal void DispatchInput(PInputEventArgs e) {
			if (!e.Handled) {
				PInputEventHandler handler = e.Type == PInputType.MouseDown ? MouseDown : e.Type == PInputType.MouseUp ? MouseUp : e.Type == PInputType.Click ? Click : null;
				if (handler != null) handler(this, e);
			}
			foreach (PBasicInputEventHandler listener in listeners.ToArray()) listener.ProcessEvent(this, e);
		}
		#endregion

		#region Animation
		/// <summary>Moves the matrix to the given offset, scale and rotation over duration ms.</summary>
		public PActivity AnimateToPositionScaleRotation(float x, float y, float scale, float theta, long duration) {
			return AnimateMatrixTo(PMatrix.FromPositionScaleRotation(x, y, scale, theta), duration);
		}

		/// <summary>Moves the matrix so the bounds fit, uniformly scaled, at (x, y) with the given size.</summary>
		public PActivity AnimateMatrixToBounds(float x, float y, float width, float height, long duration) {
			float s = Math.Min(width / bounds.Width, height / bounds.Height);
			return AnimateMatrixTo(PMatrix.FromPositionScaleRotation(x - bounds.X * s, y - bounds.Y * s, s, 0), duration);
		}

		private PActivity AnimateMatrixTo(PMatrix target, long duration) {
			if (duration <= 0) {
				Matrix = target;
				return null;
			}
			PMatrix from = null;
			PInterpolatingActivity a = new PInterpolatingActivity(duration,
				delegate { from = Matrix; },
				delegate(float t) { Matrix = PMatrix.Lerp(from, target, t); });
			PRoot root = Root;
			if (root != null) root.AddActivity(a);
			return a;
		}
		#endregion
	}
}
