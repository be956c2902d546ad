// Stands in for the missing zoomable-UI library: its clipping node.
using System.Drawing;
using GARREREN.LORRILIO.PocketPiccolo.Util;

namespace GARREREN.LORRILIO.PocketPiccolo.Nodes {
	/// <summary>
	/// Paints and picks its children only inside its bounds: its full bounds are its own bounds,
	/// so a pick outside them never reaches the children.
	/// </summary>
	public class PClip : PNode {
		public override RectangleF ComputeFullBounds() {
			return LocalToParent(Bounds);
		}

		protected override void Paint(PPaintContext paintContext) {
			using (Region clip = new Region(Bounds)) paintContext.PushClip(clip);
			base.Paint(paintContext);
		}

		protected override void PaintAfterChildren(PPaintContext paintContext) {
			paintContext.PopClip();
		}
	}
}
