/*
 * Shows the agreement screen as a view: Go adds an EULANode to the zoom-space layer and Leave
 * removes it. Keys are passed to the node as accept, decline, focus moves and Enter. There are no
 * canvases to load or activate.
 */
using System.Windows.Forms;

namespace ValsaVio.Client
{
	internal class EULAView : View
	{
		private EULANode _node;

		public EULAView( ValsaVioControl clientControl ) : 
			base( clientControl )
		{
			_node = new EULANode( clientControl );
		}

		internal override void Go(View prevView)
		{
			base.Go (prevView);

            // Go adds the same node built in the constructor each time the view is entered.
            clientControl.ZoomSpaceLayer.AddChild(_node);
            
			GoActivityFinished(null);
		}

		internal override void Leave()
		{
            // Removal does not go through base.Leave, unlike Return, which does call its base.
            _node.RemoveFromParent();

			LeaveActivityFinished(null);
		}

		internal override void Return(View prevView)
		{
			base.Return(prevView);
			ReturnActivityFinished(null);
		}

        internal override void ScreenDimensionsUpdated()
        {
            base.ScreenDimensionsUpdated();
            _node.ScreenDimensionsUpdated();
        }

        internal override void KeyDown( Keys key )
        {

			switch( key )
			{
				// Digits 1 and 2, on the keypad or the top row, press accept and decline. Other
				// keys not listed are ignored.
				case Keys.NumPad1:
				case Keys.D1:
					_node.Press1();
					return;

				case Keys.NumPad2:
				case Keys.D2:
					_node.Press2();
					return;

				case Keys.Left:
					_node.MoveLeft();
					return;

				case Keys.Right:
					_node.MoveRight();
					return;

				case Keys.Up:
					_node.MoveUp();
					return;

				case Keys.Down:
					_node.MoveDown();
					return;

				case Keys.Enter:
					_node.Enter();
					return;
			}
        }

		internal override void UnloadCanvases()
		{
		}

		internal override void LoadCanvases()
		{
		}

		internal override void DeactivateCanvases()
		{
		}

		internal override void ActivateCanvases()
		{
		}
	}
}
