/*
 * Holds child drawables in a script-visible group, sizes the group from its children according to
 * its bounds mode, and clips painting and picking to its own bounds. The x and y setters move the
 * node's offset and then call OnChange. LayoutChildren lays out the children first and then copies
 * the width and/or height of LocalFullBounds into the group's bounds. Outside auto mode, Paint
 * pushes a clip that PaintAfterChildren pops, so both methods must test the mode the same way. The
 * script methods for children and layout pass straight to the base implementations.
 */
using System.Collections;
using System.Drawing;
using GARREREN.LORRILIO.PocketPiccolo;
using GARREREN.LORRILIO.PocketPiccolo.Util;
using ValsaVio.Runtime.Interop;

namespace ValsaVio.Client
{
	[ScriptExport]
	public class Group : Drawable {

		// A group's bounds follow its children, as a text's and an image's follow their content.
		public Group() {
			boundsMode = BoundsMode.auto;
		}

		#region Changing position relative to parent

		public override float x {
			get { return OffsetX; }
			set { 
				OffsetX = value;
				OnChange();
			}
		}
		public override float y {
			get { return OffsetY; }
			set {
				OffsetY = value;
				OnChange();
			}
		}
		#endregion [Changing position relative to parent]


		#region Layout

		/// <summary>
		/// Either side may be empty: an empty union of children yields the group's own Bounds, and
		/// an empty Bounds leaves the children's union as it is.
		/// </summary>
		protected RectangleF LocalFullBounds {
			get
			{
				RectangleF result = UnionOfChildrenBounds;
				if (!result.IsEmpty) {
					if (!Bounds.IsEmpty) result = PUtil.UnionOfRectangles(result, Bounds);
				} else {
					result = Bounds;
				}
				return result;
			}
		}
		public override void LayoutChildren ()
		{
			base.LayoutChildren();
			if (boundsMode != BoundsMode.manual) {
				RectangleF b = LocalFullBounds;
				// Only the size is taken from the union, and the origin stays put. For example,
				// children spanning (-10,0,60,20) under bounds at (0,0) give bounds (0,0,60,20).
				if (boundsMode == BoundsMode.auto) SetBounds(bounds.X, bounds.Y, b.Width, b.Height);
				else if (boundsMode == BoundsMode.autoWidth) SetBounds(bounds.X, bounds.Y, b.Width, bounds.Height);
				else if (boundsMode == BoundsMode.autoHeight) SetBounds(bounds.X, bounds.Y, bounds.Width, b.Height);
			}
		}
		#endregion [Layout]


		#region API

		[ScriptExport]
		public WrappedTypes.Rectangle childrenBounds {
			get	{
				// With no children this returns a zero rectangle without validating layout.
				if (ChildrenCount == 0) return new WrappedTypes.Rectangle(0,0,0,0);
				// Layout is validated first so that the union reads the children's current bounds.
				ValidateLayout();
				RectangleF r = UnionOfChildrenBounds;
				return new WrappedTypes.Rectangle(r.X, r.Y, r.Width, r.Height);
			}
		}
		[ScriptExport]
		public WrappedTypes.Point localToGlobal (float px, float py) {
			PNode v = this;
			// Only offsets are summed, so scale and rotation are ignored. The loop stops before
			// adding any Canvas offset. Example: this group at offset (5,5) inside a parent at
			// (10,0) directly under a Canvas maps (1,1) to (16,6).
			do {
				px += v.OffsetX;
				py += v.OffsetY;
				v = v.Parent;
			} while (v != null && !(v is Canvas));
			return new WrappedTypes.Point(px, py);
		}
		[ScriptExport]
		public WrappedTypes.Point globalToLocal (float px, float py) {
			PNode v = this;
			do {
				px -= v.OffsetX;
				py -= v.OffsetY;
				v = v.Parent;
			} while (v != null && !(v is Canvas));
			return new WrappedTypes.Point(px, py);
		}

		[ScriptExport]
		public void setLayout (Layout layoutType, ValsaVio.Common.ScriptingRuntime.ObjectModel.ScriptObject layoutProps) {
			if (layoutProps != null) SetLayout (layoutType, layoutProps.properties);
			else SetLayout (layoutType, null);
		}
		public void setLayout (Layout layoutType, Hashtable layoutProps) {
			if (layoutProps != null) SetLayout (layoutType, layoutProps);
			else SetLayout (layoutType, null);
		}

		[ScriptExport]
		public void setLayout (Layout layoutType) {
			SetLayout (layoutType, null);
		}

		[ScriptExport]
		public Drawable firstChild {
			get { return FirstChildImpl; }
		}

		[ScriptExport]
		public Drawable lastChild {
			get { return LastChildImpl; }
		}

		[ScriptExport]
		public void appendChild (Drawable child) {
			AppendChildImpl (child);
		}

		[ScriptExport]
		public void insertBefore (Drawable newChild, Drawable referenceChild) {
			InsertBeforeImpl (newChild, referenceChild);
		}

		[ScriptExport]
		public void removeChild (Drawable child) {
			RemoveChildImpl (child);
		}

		[ScriptExport]
		public void replaceChild (Drawable newChild, Drawable oldChild) {
			ReplaceChildImpl (newChild, oldChild);
		}

		[ScriptExport]
		public void removeAllChildren () {
			RemoveAllChildrenImpl();
		}

		#endregion [API]


		#region Layout Implementation

		public override RectangleF ComputeFullBounds () {
			// In the other modes the result starts from the group's own bounds in parent
			// coordinates. Then autoWidth or autoHeight replaces that one dimension with the
			// base's full bounds.
			if (boundsMode == BoundsMode.auto) return base.ComputeFullBounds();
			RectangleF result = this.Bounds;
			if (!result.IsEmpty) result = this.LocalToParent(result);
			if (boundsMode != BoundsMode.manual) {
				RectangleF bb = base.ComputeFullBounds();
				if (boundsMode == BoundsMode.autoWidth) result.Width = bb.Width;
				else if (boundsMode == BoundsMode.autoHeight) result.Height = bb.Height;
			}
			return result;
		}

		public override void RepaintFrom (RectangleF bounds, PNode childOrThis) {
			if (childOrThis != this) {
				// A repaint area coming from a child is cut down to the group's Bounds before it
				// passes upward.
				bounds = PUtil.IntersectionOfRectangles(Bounds, bounds);
				base.RepaintFrom(bounds, childOrThis);
			} else {
				base.RepaintFrom(bounds, childOrThis);
			}
		}

		/// <summary>
		/// One static region is reused on every paint, so it is reset to infinite before each
		/// intersection.
		/// </summary>
		static System.Drawing.Region TEMP_REGION = new System.Drawing.Region();

		protected override void Paint(PPaintContext paintContext) {
			if (boundsMode != BoundsMode.auto) {
				TEMP_REGION.MakeInfinite();
				// The casts truncate fractional bounds to whole pixels.
				TEMP_REGION.Intersect(new Rectangle((int)Bounds.X, (int)Bounds.Y, (int)Bounds.Width, (int)Bounds.Height));
				paintContext.PushClip(TEMP_REGION);
			}
		}
		protected override void PaintAfterChildren(PPaintContext paintContext) {
			if (boundsMode != BoundsMode.auto) {
				paintContext.PopClip();
			}
		}

		public override bool FullPick(PPickPath pickPath) {
			if (Visible) {
				if (Pickable || ChildrenPickable) {
					if (FullIntersects(pickPath.PickBounds)) {
						pickPath.PushNode(this);
						pickPath.PushMatrix(MatrixReference);

						if (Pick(pickPath)) return true;
						// Children are tried only when the pick area overlaps the group's own
						// Bounds. They go from last to first, so the child painted on top wins.
						if (ChildrenPickable && PUtil.RectanglesIntersect(Bounds, pickPath.PickBounds)) {
							for (int i = ChildrenCount - 1; i >= 0; i--) {
								PNode each = GetChild(i);
								if (each.FullPick(pickPath)) return true;
							}
						}
						if (Pickable && PickAfterChildren(pickPath)) return true;

						// The node and matrix are popped only on a miss; a successful pick returns
						// earlier and leaves them pushed on the path.
						pickPath.PopMatrix(MatrixReference);
						pickPath.PopNode(this);
					}
				}
			}
			return false;
		}
		#endregion [Layout Implementation]
	}
}
