/*
 * Shows a dialog canvas over the full node of the Full or Detail view that was active when it was
 * built, then restores that node on leaving. Go raises the shared focus priority by one, gives the
 * Z button its X images, saves and disables buttons 4 and 6, and adds a background band, a divider
 * line, a black lower fill, the canvas and a submit button. The submit button runs the supplied
 * handler, or pops the view if there is none. Leave reverses each of these steps, so Go and Leave
 * must be paired on one instance.
 */
using System.Drawing;
using ValsaVio.Client.WrappedTypes;
using GARREREN.LORRILIO.PocketPiccolo;
using System.Windows.Forms;
using GARREREN.LORRILIO.PocketPiccolo.Activities;
using ValsaVio.Diagnostics;

namespace ValsaVio.Client
{
    class DialogView : View
    {
        /// <summary>
        /// The view that was active at construction. FullNode reads it to find the node the dialog
        /// draws onto.
        /// </summary>
        internal View prevView;
        internal Canvas dialogCanvas;
        internal string submitText;
        /// <summary>
        /// May be null; the submit click then just pops this view.
        /// </summary>
        internal ClientEventHandler submitHandler;

        Path _dialogBgnd1, _dialogBgnd2;
        Path _lowerLine;
        Button _dialogButton;

        /// <summary>
        /// Enabled states of buttons 4 and 6, saved by Go and restored by Leave.
        /// </summary>
        bool _button4Enabled, _button6Enabled;


        internal DialogView(ValsaVioControl clientControl, Canvas dialogCanvas, string submitText, ClientEventHandler submitHandler) : base(clientControl)
        {
            // The previous view is captured here, not from Go's argument, and the REQUIRE below
            // makes sure FullNode can resolve a node from it.
            prevView = clientControl.ActiveView;
            CONSTRAINT.REQUIRE((prevView is FullView || prevView is DetailView), "Can only create DialogView from Full or Detail Views");
            this.dialogCanvas = dialogCanvas;
            this.dialogCanvas.type = CanvasType.dialog;
            // A null submit text falls back to "Ok", so the button always has a label.
            this.submitText = (submitText == null) ? "Ok" : submitText;
            this.submitHandler = submitHandler;
        }

        internal override void Go(View prevView)
        {
            CONSTRAINT.REQUIRE(dialogCanvas != null, "Can not show a null dialog canvas");
            // The dialog canvas must belong to the same tile as the full canvas it is drawn over.
            CONSTRAINT.REQUIRE(dialogCanvas.tile == FullNode.FullCanvas.tile, "Can not zoom into a dialog canvas that is not associated with this tile");

            base.Go(prevView);

            FullNode fullNode = this.FullNode;
            // The dialog's elements are raised one priority level above everything beneath, which
            // keeps focus inside the dialog. Leave lowers the level by one again.
            clientControl.FocusPriority += 1;

            // The Z button stays usable while the dialog is up, so it is raised to the new
            // priority and shown with the X images.
            fullNode.ZButton.EnabledBitmap = fullNode.XButtonImage;
            fullNode.ZButton.EnabledFocusedBitmap = fullNode.XButtonFocusedImage;
            fullNode.ZButton.FocusPriority = clientControl.FocusPriority;

            _button4Enabled = fullNode.Button4.enabled;
            _button6Enabled = fullNode.Button6.enabled;
            fullNode.Button4.enabled = false;
            fullNode.Button6.enabled = false;

            // Moves the whole canvas subtree to the raised priority, so its focusable children
            // compete with the Z and submit buttons rather than with the underlying view.
            clientControl.RecurseSetPriority(dialogCanvas, clientControl.FocusPriority);
            dialogCanvas.background = new Client.WrappedTypes.Brush(Constants.DIALOG_BGND_COLOR);

            dialogCanvas.ValidateLayout();  // ensures that dimensions are fitted

            // Centres the canvas horizontally, 40 units down. For example, an available width of
            // 240 and a canvas width of 200 give an OffsetX of 20.
            dialogCanvas.OffsetX = fullNode.FullCanvas.availableWidth / 2 - dialogCanvas.width / 2;
            dialogCanvas.OffsetY = 40;
            _dialogButton = new Button(ButtonType.simple, submitText);


            // The band is the canvas height plus the 40-unit top offset and 25 units below. It is
            // clipped so the half of the submit button that hangs below it still fits on screen.
            // Example: a canvas of 250 gives 315. With a control height of 320, a Z button of 30
            // and a button of 20, the lower limit is 280, so the band becomes 278.
            float dialogBgndHeight = dialogCanvas.height + 40 + 25;
            float lowerLimit = clientControl.Height - fullNode.ZButton.height - _dialogButton.Height / 2;
            if (dialogBgndHeight > lowerLimit)
                dialogBgndHeight = lowerLimit - 2;

            // The band starts just under the Z button and spans the full available width.
            _dialogBgnd1 = Path.createRectangle(0, fullNode.ZButton.height,
                fullNode.FullCanvas.availableWidth, dialogBgndHeight);
            _dialogBgnd1.pen = null;
            _dialogBgnd1.Brush = new SolidBrush(Constants.DIALOG_BGND_COLOR);
            
            // A 1-unit line drawn at the bottom edge of the band.
            _lowerLine = Path.createRectangle(0, _dialogBgnd1.y + _dialogBgnd1.height,
                fullNode.FullCanvas.availableWidth, 1);
            _lowerLine.pen = null;
            _lowerLine.brush = new Client.WrappedTypes.Brush(Constants.DIALOG_LINE_COLOR);
            float lowestY = _dialogBgnd1.y + _dialogBgnd1.height;
            // Fills from the band's bottom edge to the bottom of the control in black, covering
            // the rest of the underlying view.
            _dialogBgnd2 = Path.createRectangle(0, lowestY,
                fullNode.FullCanvas.availableWidth, clientControl.Height - lowestY );
            _dialogBgnd2.pen = null;
            _dialogBgnd2.Brush = new SolidBrush(System.Drawing.Color.FromArgb(0,0,0));

            _dialogButton.id = "submit";
            _dialogButton.EnabledBitmap = _dialogButton.EmptyButtonImage;
            _dialogButton.EnabledFocusedBitmap = _dialogButton.EmptyButtonFocusedImage;
            _dialogButton.DisabledBitmap = _dialogButton.EmptyButtonDisabledImage;
            _dialogButton.setTransparentIndex(0, 0);
            _dialogButton.textColor = new Client.WrappedTypes.Color(255, 255, 255); // white
            // Layout is validated first, so the width and height used for centring below are the
            // fitted ones.
            _dialogButton.ValidateLayout();
            _dialogButton.x = dialogCanvas.OffsetX + dialogCanvas.width/2 - _dialogButton.width/2;
            // The button is centred on the band's lower edge, straddling the divider line.
            _dialogButton.y = _dialogBgnd1.y + _dialogBgnd1.height - _dialogButton.height/2;
            
            _dialogButton.FocusPriority = clientControl.FocusPriority;
            _dialogButton.onClick += new ClientEventHandler(dialogButton_onClick);

            // Children are added bottom to top: backgrounds, line, canvas, then the button, which
            // is painted over the band.
            fullNode.AddChild(_dialogBgnd1);
            fullNode.AddChild(_dialogBgnd2);
            fullNode.AddChild(_lowerLine);
            fullNode.AddChild(dialogCanvas);
            fullNode.AddChild(_dialogButton);

            // No animation runs, so the transition finishes right away.
            GoActivityFinished(null);
        }


        internal override void GoActivityFinished(PActivity activity)
        {
            // Gives focus to the canvas's chosen default control, if it names one, once the dialog
            // is in place.
            if (dialogCanvas.defaultUpperFocus != null)
                dialogCanvas.defaultUpperFocus.requestFocus();
            
            base.GoActivityFinished(activity);
        }


        void dialogButton_onClick(ClientEventArgs args)
        {
            if (clientControl == null) return;
            // A click during a view transition is queued and replayed later. The replay passes
            // null args, so a submit handler can receive null.
            if (clientControl.InTransition)
                clientControl.QueueEvent(new ClientEventHandler(dialogButton_onClick), null);
            else
            {
                // Ignores clicks that arrive after another view has replaced the dialog.
                if (!(clientControl.ActiveView is DialogView))
                    return;

                if (submitHandler != null)
                {
                    LOG.INFO("Invoking dialog button (" + _dialogButton.text + "): Current view is " + clientControl.ActiveView.GetType().ToString());
                    submitHandler(args);
                }
                else
                    clientControl.PopView();
            }
        }

        internal override void Leave()
        {
            base.Leave();

            FullNode fullNode = this.FullNode;

            // Undoes Go's priority increase before the Z button and the canvas subtree are set
            // back to it.
            clientControl.FocusPriority -= 1;

            fullNode.ZButton.EnabledBitmap = fullNode.ZButtonImage;
            fullNode.ZButton.EnabledFocusedBitmap = fullNode.ZButtonFocusedImage;
            fullNode.ZButton.FocusPriority = clientControl.FocusPriority;
            fullNode.Button4.enabled = _button4Enabled;
            fullNode.Button6.enabled = _button6Enabled;

            // Focus returns to the Z button, since the dialog's focus targets are about to be
            // removed.
            fullNode.Focus = fullNode.ZButton;

            clientControl.RecurseSetPriority(dialogCanvas, clientControl.FocusPriority);

            _dialogButton.RemoveFromParent();
            _dialogButton = null;
            _dialogBgnd1.RemoveFromParent();
            _dialogBgnd1 = null;
            _dialogBgnd2.RemoveFromParent();
            _dialogBgnd2 = null;
            _lowerLine.RemoveFromParent();
            _lowerLine = null;

            dialogCanvas.RemoveFromParent();
            // With the canvas cleared, later Load, Activate and Deactivate calls on this view do
            // nothing.
            dialogCanvas = null;

            // Like Go, Leave finishes at once with no animation.
            LeaveActivityFinished(null);
        }

        internal override void Return(View prevView)
        {
            base.Return(prevView);
            ReturnActivityFinished(null);
        }

        internal override void DeactivateCanvases()
        {
            if (dialogCanvas != null)
            {
                if (dialogCanvas.tile != null)
                    dialogCanvas.tile.FullNode.Focus = null;
                dialogCanvas.OnDeactivate();
            }
            
        }

        internal override void ActivateCanvases()
        {
            if (dialogCanvas != null)
                dialogCanvas.OnActivate();
        }

        internal override void UnloadCanvases()
        {
            if (dialogCanvas != null)
                dialogCanvas.Unload();
        }

        internal override void LoadCanvases()
        {
            if (dialogCanvas != null)
                dialogCanvas.Load();
        }

        internal Button SubmitButton
        {
            get
            {
                return this._dialogButton;
            }
        }

        internal FullNode FullNode
        {
            get
            {
                // Detail views reach the full node through their full view. The null branch is
                // only reachable if prevView has been changed from outside.
                if (prevView is FullView)
                    return (prevView as FullView).fullNode;
                else if (prevView is DetailView)
                    return (prevView as DetailView).fullView.fullNode;
                else return null;
            }
        }

        internal override void KeyDown(Keys key)
        {
            FullNode fullNode = this.FullNode;
                        
            FullNode.FocusDir autoWarpRouteDir;
            switch (key)
            {
                // Escape, Z and the two 5 keys act like a press of the Z button.
                case Keys.Escape:                // esc
                case Keys.Z:
                case Keys.NumPad5:
                case Keys.D5:
                    fullNode.zButton_Click(null);
                    return;
                case Keys.Enter:                   // enter
                    fullNode.ClickFocus();
                    return;

                case Keys.Left:
                case Keys.Right:
                case Keys.Up:
                case Keys.Down:
                    // This initial value satisfies C#'s definite-assignment rule, because the
                    // inner switch has no default case. Each arrow key overwrites it.
                    autoWarpRouteDir = FullNode.FocusDir.Down;
                    switch (key)
                    {
                        case Keys.Left: autoWarpRouteDir = FullNode.FocusDir.Left; break;
                        case Keys.Right: autoWarpRouteDir = FullNode.FocusDir.Right; break;
                        case Keys.Up: autoWarpRouteDir = FullNode.FocusDir.Up; break;
                        case Keys.Down: autoWarpRouteDir = FullNode.FocusDir.Down; break;
                    }

                    // Passing dialogCanvas limits the focus move to the dialog's content.
                    fullNode.MoveFocusImpl(new FullNode.MoveFocusArgs(autoWarpRouteDir, fullNode, dialogCanvas));
                    return;

                // Keypad 7, 8 and 9 and digits 1 to 3 go to hot keys 1 to 3 of the full node.
                case Keys.NumPad7:
                case Keys.D1:
                    fullNode.GoHotKey(1);
                    return;
                case Keys.NumPad8:
                case Keys.D2:
                    fullNode.GoHotKey(2);
                    return;
                case Keys.NumPad9:
                case Keys.D3:
                    fullNode.GoHotKey(3);
                    return;

                default:
                    return;
            }
        }
    }
}
