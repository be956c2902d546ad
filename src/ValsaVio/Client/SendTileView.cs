/*
 * Shows the send-tile dialog as an overlay on the previous view. Go attaches the dialog node to
 * the previous view's node, so that view must be a ZeroMenuView. Leave detaches the node, and Go,
 * Leave and Return each report their activity finished at once. Up, Down and Enter are passed to
 * the node, and every other key is ignored. The canvas hooks are empty because the node lives in
 * the previous view's scene.
 */
using System.Windows.Forms;

namespace ValsaVio.Client
{
    internal class SendTileView : View
    {
        private SendTileNode _node;

        public SendTileView(ValsaVioControl clientControl, ZeroMenuNode zero_menu_node, string tile_id) : base(clientControl)
        {
            _node = new SendTileNode(clientControl, zero_menu_node, tile_id);
        }

        internal override void Go(View prevView)
        {
            base.Go(prevView);
            (prevView as ZeroMenuView).Node.AddChild(_node);
            GoActivityFinished(null);
        }

        internal override void Leave()
        {
            _node.RemoveFromParent();
            LeaveActivityFinished(null);
        }

        internal override void Return(View prevView)
        {
            base.Return(prevView);
            ReturnActivityFinished(null);
        }

        internal override void KeyDown(Keys key)
        {
            switch (key)
            {
                case Keys.Up:
                    _node.MoveUp();
                    break;
                case Keys.Right:
                    break;
                case Keys.Down:
                    _node.MoveDown();
                    break;
                case Keys.Enter:
                    _node.Enter();
                    break;
                default:
                    break;
            }
        }

        internal override void DeactivateCanvases() { }

        internal override void ActivateCanvases() { }

        internal override void UnloadCanvases() { }

        internal override void LoadCanvases() { }
    }
}
