/*
 * Builds a full-screen dialog node for sending a tile to an address with a message. A vertical
 * group holds a close button, two editable text boxes and a Send button, drawn over a divider line
 * and a black band. The node tracks which of these four controls has focus, steps through them in
 * a fixed order on up and down moves, and clicks the focused one on Enter. Send passes the tile id
 * and both box texts to the client control, and close pops the view.
 */
using System.Collections;
using System.Windows.Forms;
using ValsaVio.Client.WrappedTypes;

namespace ValsaVio.Client
{
    internal class SendTileNode : GARREREN.LORRILIO.PocketPiccolo.PNode, IFocusManager
    {
        #region Fields

        /// <summary>
        /// These are the boxes' starting texts, so a send with untouched boxes passes them on as
        /// the address and the message.
        /// </summary>
        private const string _send_msg = "Enter email or phone number";
        private const string _tile_msg = "Check out this cool tile!";
        private string _tile_id;
        private Text _addressBox;
        private Text _msgBox;
        /// <summary>
        /// Holds the focused control, or null. Only SetFocus assigns it, so every lost-focus call
        /// is paired with an earlier gained-focus call.
        /// </summary>
        private Drawable _focus;
        private Button _sendButton;
        private Button _closeButton;
        private Canvas _sendDialogCanvas;
        private ZeroMenuNode _zero_menu_node;
        private ValsaVioControl _clientControl;
        
        /// <summary>
        /// These bitmaps are shared by all instances. They are loaded on first use and reloaded
        /// whenever the zero menu reports a screen width change.
        /// </summary>
        private static ZZBitmap _closeRestBitmap;
        private static ZZBitmap _closeFocusedBitmap;

        #endregion

        #region Construction & Destruction

        /// <summary>
        /// InitUI has to run first, because _closeButton must exist before it can receive the
        /// initial focus.
        /// </summary>
        internal SendTileNode(ValsaVioControl clientControl, ZeroMenuNode zero_menu_node, string tile_id)
        {
            _clientControl = clientControl;
            _zero_menu_node = zero_menu_node;
            _tile_id = tile_id;
            InitUI();
            SetFocus(_closeButton);
        }

        #endregion

        public Drawable Focus
        {
            get { return _focus; }
            set { SetFocus(value); }
        }

        #region UI Initialization

        private void InitUI()
        {
            // Builds the resource path prefix. For example, a StoreUICommonRes of "res" gives
            // "/res/Zero-Menu-Close".
            string resp = "/" + _clientControl.StoreUICommonRes + "/";
            if ((_closeRestBitmap == null) || (_zero_menu_node.ScreenWidthChanged()))
            {
                _closeRestBitmap = ValsaVioControl.Store.BitmapItem(resp + "Zero-Menu-Close");
                _closeFocusedBitmap = ValsaVioControl.Store.BitmapItem(resp + "Zero-Menu-Close-Focused");
            }

            Hashtable h = new Hashtable();
            h["horizontal-align"] = "center";
            Group g = new Group();
            g.setLayout(Layout.vertical, h);

            _sendDialogCanvas = new Canvas(null, "dialog-send-tile", CanvasType._internal);
            _sendDialogCanvas.background = new Brush(Constants.DIALOG_BGND_COLOR);
            _sendDialogCanvas.SetBounds(0, 0, _clientControl.Width, _clientControl.Height);

            _closeButton = new Button(ButtonType.simple, _closeRestBitmap, _closeFocusedBitmap, null);
            _closeButton.id = "close-button";
            _closeButton.onClick += new ClientEventHandler(closeButton_onClick);
            g.appendChild(_closeButton);

            // Single-space texts serve as vertical spacers between the labelled rows.
            Text t = new Text(" ");
            t.textColor = new Color(255, 255, 255);
            g.appendChild(t);

            Text warning1 = new Text("Send tile to:");
            warning1.textColor = new Color(255, 255, 255);
            g.appendChild(warning1);

            // These are TextBox rather than plain Text so that up and down moves made inside a box
            // reach this node's focus order.
            _addressBox = new TextBox(this);
            _addressBox.text = _send_msg;
            _addressBox.editable = true;
            _addressBox.width = 216;
            _addressBox.height = 22;
            _addressBox.id = "address_box";
            _addressBox.clientControl = _clientControl;
            g.appendChild(_addressBox);

            Text tt = new Text(" ");
            tt.textColor = new Color(255, 255, 255);
            g.appendChild(tt);

            Text warning2 = new Text("Tile message:");
            warning2.textColor = new Color(255, 255, 255);
            g.appendChild(warning2);

            _msgBox = new TextBox(this);
            _msgBox.id = "msg_box";
            _msgBox.text = _tile_msg;
            _msgBox.editable = true;
            _msgBox.width = 216;
            _msgBox.height = 40;
            _msgBox.clientControl = _clientControl;
            g.appendChild(_msgBox);

            Text tt1 = new Text(" ");
            tt1.textColor = new Color(255, 255, 255);
            g.appendChild(tt1);

            Text tt2 = new Text(" ");
            tt2.textColor = new Color(255, 255, 255);
            g.appendChild(tt2);

            _sendButton = new Button(ButtonType.simple, "Send");
            _sendButton.id = "submit";
            _sendButton.EnabledBitmap = _sendButton.EmptyButtonImage;
            _sendButton.EnabledFocusedBitmap = _sendButton.EmptyButtonFocusedImage;
            _sendButton.DisabledBitmap = _sendButton.EmptyButtonDisabledImage;
            _sendButton.setTransparentIndex(0, 0);
            _sendButton.textColor = new Color(255, 255, 255);
            _sendButton.ValidateLayout();
            _sendButton.FocusPriority = _clientControl.FocusPriority;
            _sendButton.onClick += new ClientEventHandler(sendButton_onClick);
            g.appendChild(_sendButton);

            _sendDialogCanvas.appendChild(g);

            // The divider sits at the vertical middle of the Send button. A button at y 200 with
            // height 30 gives a 1-pixel line at y 215.
            float liney = _sendButton.y + _sendButton.height / 2;
            Path top_line = Path.createRectangle(0, liney, _clientControl.Width, 1);
            top_line.pen = null;
            top_line.brush = new Brush(Constants.DIALOG_LINE_COLOR);
            _sendDialogCanvas.appendChild(top_line);
            top_line.MoveToBack();

            // The black band starts two pixels below the divider and fills to the bottom. With a
            // client height of 320 it spans y 217 to 320, a height of 103.
            liney += 2;
            float legend_height = _clientControl.Height - liney;
            Path bgnd = Path.createRectangle(0, liney, _clientControl.Width, legend_height);
            bgnd.pen = null;
            bgnd.Brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(0, 0, 0));
            bgnd.MoveToBack();
            _sendDialogCanvas.appendChild(bgnd);
            // Moving the band back after appending puts it behind both the divider and the group,
            // so the controls draw on top.
            bgnd.MoveToBack();            

            AddChild(_sendDialogCanvas);
        }

        #endregion

        /// <summary>
        /// If the client control is null, nothing happens. During a transition the click is queued
        /// and this same handler runs again later. Otherwise the tile id and both box texts go to
        /// SendP2PMessage as they are, without any check of their content.
        /// </summary>
        private void sendButton_onClick(ClientEventArgs args)
        {
            if (_clientControl == null) return;
            if (_clientControl.InTransition)
                _clientControl.QueueEvent(new ClientEventHandler(sendButton_onClick), null);
            else
                _clientControl.SendP2PMessage(_tile_id, _addressBox.text, _msgBox.text);
        }

        /// <summary>
        /// Reached by clicking the close button, including Enter while the close button has focus.
        /// </summary>
        private void closeButton_onClick(ClientEventArgs args)
        {
            _clientControl.PopView();
        }

        /// <summary>
        /// The field changes before the callbacks run, so OnFocusLost and OnFocusGained both see
        /// the new focus. Setting the control that already has focus does nothing.
        /// </summary>
        private void SetFocus(Drawable newFocus)
        {
            if (_focus == newFocus)
                return;

            Drawable oldFocus = _focus;
            _focus = newFocus;

            if (oldFocus != null)
                oldFocus.OnFocusLost();
            if (newFocus != null)
                newFocus.OnFocusGained();
        }

        #region Keyboard Handling

        /// <summary>
        /// The focus order is close, address, message, send. Up from close, down from send, and
        /// either move with no focus do nothing.
        /// </summary>
        internal void MoveUp()
        {
            if (_focus == _addressBox)
                _closeButton.requestFocus();
            else if (_focus == _msgBox)
                _addressBox.requestFocus();
            else if (_focus == _sendButton)
                _msgBox.requestFocus();
        }

        /// <summary>
        /// Moves one control down the same order that MoveUp walks up.
        /// </summary>
        internal void MoveDown()
        {
            if (_focus == _closeButton)
                _addressBox.requestFocus();
            else if (_focus == _addressBox)
                _msgBox.requestFocus();
            else if (_focus == _msgBox)
                _sendButton.requestFocus();
        }

        /// <summary>
        /// Clicks whatever has focus: on close this pops the view, and on Send it sends the tile.
        /// </summary>
        internal void Enter()
        {
            if (_focus != null)
                _focus.doClick();
        }

        #endregion

        /// <summary>
        /// An editable text whose focus-move overrides forward to the owning node's MoveDown and
        /// MoveUp.
        /// </summary>
        private class TextBox : Text 
        {
            public SendTileNode _outer = null;

            public TextBox(SendTileNode outer) : base()
            {
                _outer = outer;
            } 

            protected override void MoveFocusDown()
            {
                _outer.MoveDown();
            }

            protected override void MoveFocusUp()
            {
                _outer.MoveUp();
            }
        }
    }
}
