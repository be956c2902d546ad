// Stands in for the missing zoomable-UI library: its input events and the pan handler.
using System;
using System.Drawing;
using GARREREN.LORRILIO.PocketPiccolo.Util;
using UPointF = GARREREN.LORRILIO.PocketPiccolo.Util.PointF;

namespace GARREREN.LORRILIO.PocketPiccolo.Events {
	public enum PInputType {
		Focus,
		MouseDown,
		MouseDrag,
		MouseUp,
		Click
	}

	/// <summary>
	/// One input as the scene sees it. It travels from the picked node up through its ancestors
	/// until a handler sets Handled.
	/// </summary>
	public class PInputEventArgs : EventArgs {
		private readonly PInputType type;

		public PInputEventArgs(object source, EventArgs nativeArgs, PInputType type) {
			this.type = type;
		}

		internal PInputType Type {
			get { return type; }
		}

		/// <summary>Position in canvas pixels.</summary>
		public UPointF CanvasPosition { get; internal set; }

		/// <summary>Movement since the last drag event, in view units.</summary>
		public SizeF Delta { get; internal set; }

		public bool Handled { get; set; }

		/// <summary>The deepest node under the pointer at the press.</summary>
		public PNode PickedNode { get; internal set; }
	}

	/// <summary>Listener that sees every input on the node it is added to.</summary>
	public class PBasicInputEventHandler {
		internal void ProcessEvent(object sender, PInputEventArgs e) {
			switch (e.Type) {
			case PInputType.MouseDown: OnMouseDown(sender, e); break;
			case PInputType.MouseDrag: OnMouseDrag(sender, e); break;
			case PInputType.MouseUp: OnMouseUp(sender, e); break;
			}
		}

		internal virtual void OnMouseDown(object sender, PInputEventArgs e) {
		}

		internal virtual void OnMouseDrag(object sender, PInputEventArgs e) {
		}

		public virtual void OnMouseUp(object sender, PInputEventArgs e) {
		}
	}

	/// <summary>
	/// Tracks press, drag and release; the drag starts once ShouldStartDragInteraction agrees, and
	/// from then on each drag event calls Pan.
	/// </summary>
	public class PPanEventHandler : PBasicInputEventHandler {
		private bool dragging;
		private UPointF pressed;

		public bool Dragging {
			get { return dragging; }
		}

		public UPointF MousePressedCanvasPoint {
			get { return pressed; }
		}

		protected virtual bool ShouldStartDragInteraction(PInputEventArgs e) {
			return true;
		}

		protected virtual void Pan(PInputEventArgs e) {
		}

		internal override void OnMouseDown(object sender, PInputEventArgs e) {
			pressed = e.CanvasPosition;
			dragging = false;
		}

		internal override void OnMouseDrag(object sender, PInputEventArgs e) {
			if (!dragging && ShouldStartDragInteraction(e)) dragging = true;
			if (dragging) Pan(e);
		}

		public override void OnMouseUp(object sender, PInputEventArgs e) {
			dragging = false;
		}
	}
}
