/*
 * Runs the shared lifecycle for dialog views. Go attaches the subclass's node to a layer chosen by
 * the previous view's type, copying that view's node matrix where there is one. It then raises the
 * focus priority, applies it to the node's canvas and finishes the transition at once, with no
 * animation. Leave detaches the node and lowers the priority before popping back. The canvas load
 * and activate hooks do nothing.
 */
using GARREREN.LORRILIO.PocketPiccolo;
using GARREREN.LORRILIO.PocketPiccolo.Activities;
using ValsaVio.Diagnostics;
using System.Windows.Forms;

namespace ValsaVio.Client
{
	/// <summary>
	/// Base class for all dialogs which function using a
	/// similar look and feel. Includes a horizontal divider
	/// with an indented, reversed black background occupying
	/// part of the display.
	/// </summary>
	internal abstract class DialogViewBase : View
	{
		/// <summary>
		/// Subclasses must assign this in their constructor, because Go, Leave and
		/// ScreenDimensionsUpdated use it without a null check.
		/// </summary>
		protected DialogNodeBase _node;
		
		internal DialogViewBase(ValsaVioControl clientControl) : base(clientControl)
		{}
		
		internal override void ScreenDimensionsUpdated()
		{
			base.ScreenDimensionsUpdated();
			
			_node.ScreenDimensionsUpdated();
		}
		
		internal override void Go(View prevView)
		{
			base.Go(prevView);

   			if (prevView is ZoomSpaceView)
   			{
   				clientControl.ZoomSpaceLayer.AddChild(_node);
   			}
   			else if (prevView is ZoneView)
   			{
   				ZoneNode prevNode = (prevView as ZoneView).zoneNode;
   				
				// Copying the matrix makes the dialog share the previous node's transform, so it
				// appears in the same place on screen.
				_node.Matrix = prevNode.Matrix;
   				clientControl.ZoneLayer.AddChild(_node);
   			}
   			else if (prevView is FullView)
   			{
   				FullNode prevNode = (prevView as FullView).fullNode;
   				_node.Matrix = prevNode.Matrix;
   				clientControl.FullLayer.AddChild(_node);
   			}
   			else if (prevView is DetailView)
   			{
   				FullNode prevNode = (prevView as DetailView).fullView.fullNode;
				_node.Matrix = prevNode.Matrix;
   				clientControl.FullLayer.AddChild(_node);
   			}
   			else if (prevView is DialogView)
   			{
   				FullNode prevNode = (prevView as DialogView).FullNode;
				_node.Matrix = prevNode.Matrix;
   				clientControl.FullLayer.AddChild(_node);
   			}
   			else if (prevView is EULAView)
   			{
   				clientControl.ZoomSpaceLayer.AddChild(_node);
   			}
			else if (prevView is CreateAccountView)
			{
				clientControl.ZoomSpaceLayer.AddChild(_node);
			}
			else if (prevView is LoginView)
			{
				clientControl.ZoomSpaceLayer.AddChild(_node);
			}
			else if (prevView is ZeroMenuView)
			{
				(prevView as ZeroMenuView).Node.AddChild(_node);
			}
			
   			// This increment is paired with the decrement in Leave. If prevView matches none of
   			// the types above, the node is not attached to any layer, but the priority is still
   			// raised.
   			clientControl.FocusPriority++;
   			clientControl.RecurseSetPriority(_node.Canvas, clientControl.FocusPriority);
   			
			// Called directly, so the transition ends right away and InTransition is cleared.
			base.GoActivityFinished(null);
		}
		
		internal override void Leave()
		{
			_node.RemoveFromParent();

			clientControl.FocusPriority--;

			base.LeaveActivityFinished(null);
		}
		
		internal override void Return(View prevView)
		{
			base.Return(prevView);

			ReturnActivityFinished(null);
		}

		internal override void DeactivateCanvases()
		{
		}
		
		internal override void ActivateCanvases()
		{
		}
		
		internal override void UnloadCanvases()
		{
		}
		
		internal override void LoadCanvases()
		{
		}
	}
}
