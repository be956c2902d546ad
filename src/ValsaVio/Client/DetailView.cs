/*
 * Shows a detail canvas over a full-screen node, reuses that node's buttons 4 and 6 as previous
 * and next arrows, and supplies per-platform layout values and the device platform. DetailView.Go
 * saves the two buttons' bitmaps, handlers and enabled state, swaps in arrow versions and hides
 * the full canvas while the detail canvas is attached next to it; Leave puts the saved state back
 * and shows the full canvas again. Arrow presses go through OnPrevious/OnNext to the Impl methods,
 * which set clientControl.InTransition, flash the arrow and leave the canvas swap to
 * FireOnPrevious/FireOnNext, which clear the flag. DeviceConstants picks its values from
 * PlatformDetector, which casts the result of DeviceData.PlatformDetector.GetPlatform, itself
 * built on Environment.OSVersion and a native SystemParametersInfo call.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;

using GARREREN.LORRILIO.PocketPiccolo;
using GARREREN.LORRILIO.PocketPiccolo.Activities;

namespace ValsaVio.Client {
    /// <summary>
    /// View for one detail canvas shown in place of a FullView's full canvas. It borrows the full
    /// node's buttons and focus system instead of owning controls of its own.
    /// </summary>
    internal class DetailView : View {

        /// <summary>
        /// Owner of the full node whose buttons, canvas parent and vertical pan this view reads and
        /// changes throughout.
        /// </summary>
        internal FullView fullView;
        /// <summary>
        /// Canvas on screen now; SetDetailCanvas replaces it on each previous/next step, so it does
        /// not keep the constructor's value. It may be null, and the canvas lifecycle overrides
        /// check for that.
        /// </summary>
        internal Canvas detailCanvas;
        internal Drawable sourceDrawable; // The Drawable used to get to the Full-display

        /// <summary>
        /// Starting enabled state of button 4 (previous) and button 6 (next) in Go. After a
        /// previous/next step, the DetailEventArgs flags decide it instead.
        /// </summary>
        internal bool prevExists, nextExists;
        /// <summary>
        /// Rectangle in the coordinates of the full canvas's parent. Go sets it from the source
        /// drawable and Leave sets it from the drawable that regains focus.
        /// </summary>
        internal RectangleF currentDetailRect;

        /// <summary>
        /// Button 4's full-view bitmaps, saved by Go and put back by Leave. Leave run without an
        /// earlier Go would assign these unset values to the button.
        /// </summary>
        private ZZBitmap _orig4ButtonImage, _orig4ButtonFocusedImage, _orig4ButtonDisabledImage;
        private bool _orig4ButtonEnabledState;
        private ClientEventHandler _orig4ButtonHandler;
        /// <summary>
        /// Same saved state for button 6, kept per instance like the button 4 fields.
        /// </summary>
        private ZZBitmap _orig6ButtonImage, _orig6ButtonFocusedImage, _orig6ButtonDisabledImage;
        private bool _orig6ButtonEnabledState;
        private ClientEventHandler _orig6ButtonHandler;

        /// <summary>
        /// Arrow and close images shared by all instances. Each constructor call loads them again
        /// from the store, overwriting the shared values.
        /// </summary>
        private static ZZBitmap _detailLeftImage,  _detailLeftFocusedImage,  _detailLeftDisabledImage;
        private static ZZBitmap _detailRightImage, _detailRightFocusedImage, _detailRightDisabledImage;
        private static ZZBitmap _detailXImage, _detailXFocusedImage;

        /// <summary>
        /// Ad display used by every DetailView. Initialize sets it, and Go, Leave, Return and each
        /// previous/next step load or unload ads through it.
        /// </summary>
        private static IAdDisplay _adDisplay;

        /// <summary>
        /// Stores its arguments, then loads images and chooses the ad display. fullView must
        /// already have a fullNode with a Tile, because Initialize reads it.
        /// </summary>
        internal DetailView(ValsaVioControl clientControl, FullView fullView, Canvas canvas, Drawable sourceDrawable, bool prevExists, bool nextExists) : base (clientControl) {
            this.fullView = fullView;
            this.detailCanvas = canvas;
            this.sourceDrawable = sourceDrawable;
            this.prevExists = prevExists;
            this.nextExists = nextExists;
            Initialize();
        }

        private void Initialize() {
            // Image keys are built as "/" + StoreUIFullRes + "/" + name. For example, a
            // StoreUIFullRes of "UI" gives "/UI/Detail-Left".
            StorageNode fullStore = ValsaVioControl.Store;
            string path = "/" + clientControl.StoreUIFullRes + "/";
            _detailLeftImage            = fullStore.BitmapItem(path + "Detail-Left");
            _detailLeftFocusedImage     = fullStore.BitmapItem(path + "Detail-Left-Focused");
            _detailLeftDisabledImage    = fullStore.BitmapItem(path + "Detail-Left-Disabled");
            _detailRightImage           = fullStore.BitmapItem(path + "Detail-Right");
            _detailRightFocusedImage    = fullStore.BitmapItem(path + "Detail-Right-Focused");
            _detailRightDisabledImage   = fullStore.BitmapItem(path + "Detail-Right-Disabled");
            _detailXImage               = fullStore.BitmapItem(path + "Detail-X");
            _detailXFocusedImage        = fullStore.BitmapItem(path + "Detail-X-Focused");

            // A StateTile always takes the state-tile ad display. Any other tile takes it too
            // unless it is a split tile. _adDisplay is static, so the most recently built
            // DetailView decides it for all instances.
            if(fullView.fullNode.Tile is StateTile || fullView.fullNode.Tile.type != TileType.split) {
                // The || short-circuits, so a StateTile never reaches the type test. A
                // non-StateTile takes the other branch only when its type is exactly
                // TileType.split.
                _adDisplay = AdDisplayStateTile.Singleton;
            } else {
                _adDisplay = AdDisplay.Singleton;
            }
        }

        /// <summary>
        /// Shows the detail canvas in place of the full canvas. Buttons 4 and 6 become previous
        /// and next; their full-view state is kept here and put back by Leave.
        /// </summary>
        internal override void Go(View prevView) {
            // The base transition runs first. The rest of this method then sets up the buttons and
            // canvases, and the wait cursor shown next is hidden again in GoActivityFinished.
            base.Go(prevView);

            ClientUtil.ShowWaitCursor();
            FullNode fullNode = fullView.fullNode;

            // The shared focus priority goes up by one, for example from 1 to 2. The detail canvas
            // and the five full-node buttons, plus MMANode when there is one, all get the new
            // value. Leave does not restore the old value but resets all of these to 1.
            clientControl.FocusPriority += 1;
            int priority = clientControl.FocusPriority;
            clientControl.RecurseSetPriority(detailCanvas, priority);
            fullNode.Button4.FocusPriority  = priority;
            fullNode.ZButton.FocusPriority  = priority;
            fullNode.Button6.FocusPriority  = priority;
            fullNode.Button7.FocusPriority  = priority;
            fullNode.Button9.FocusPriority  = priority;
            if(fullNode.MMANode != null) fullNode.MMANode.FocusPriority = priority;

            // Button 4's bitmaps, handler and enabled flag must be saved before they are
            // overwritten, or Leave could not restore them. The button then becomes the previous
            // arrow, routed to OnPreviousImpl, with its label cleared.
            _orig4ButtonImage = fullNode.Button4.EnabledBitmap;
            _orig4ButtonFocusedImage = fullNode.Button4.EnabledFocusedBitmap;
            _orig4ButtonDisabledImage = fullNode.Button4.DisabledBitmap;
            _orig4ButtonHandler = fullNode.Button4Handler;
            _orig4ButtonEnabledState = fullNode.Button4.enabled;
            fullNode.Button4.EnabledBitmap = _detailLeftImage;
            fullNode.Button4.EnabledFocusedBitmap = _detailLeftFocusedImage;
            fullNode.Button4.DisabledBitmap = _detailLeftDisabledImage;
            fullNode.Button4Handler = new ClientEventHandler(OnPreviousImpl);
            fullNode.Button4.enabled = prevExists;
            fullNode.Button4.text = "";

            // Button 6 is saved and swapped the same way to become the next arrow, routed to
            // OnNextImpl.
            _orig6ButtonImage = fullNode.Button6.EnabledBitmap;
            _orig6ButtonFocusedImage = fullNode.Button6.EnabledFocusedBitmap;
            _orig6ButtonDisabledImage = fullNode.Button6.DisabledBitmap;
            _orig6ButtonHandler = fullNode.Button6Handler;
            _orig6ButtonEnabledState = fullNode.Button6.enabled;
            fullNode.Button6.EnabledBitmap = _detailRightImage;
            fullNode.Button6.EnabledFocusedBitmap = _detailRightFocusedImage;
            fullNode.Button6.DisabledBitmap = _detailRightDisabledImage;
            fullNode.Button6Handler = new ClientEventHandler(OnNextImpl);
            fullNode.Button6.enabled = nextExists;
            fullNode.Button6.text = "";

            // The rectangle of the source drawable is where FullView.Return shrinks the detail
            // canvas back to.
            if(sourceDrawable != null)
                currentDetailRect = ClientUtil.LocalToAncestor(fullNode.FullCanvas.Parent, sourceDrawable, new RectangleF(sourceDrawable.x, sourceDrawable.y, sourceDrawable.width, sourceDrawable.height));

            // The full canvas is hidden before the detail canvas is attached, so only the detail
            // content shows. The ad is loaded once that canvas is in place.
            fullNode.FullCanvas.Visible = false;
            SetDetailCanvas(detailCanvas);
            _adDisplay.LoadAd(ref fullView.fullNode);

            // Focus starts on the canvas's default upper focusable when it has one; otherwise
            // focus is left where it was.
            if(detailCanvas.defaultUpperFocus != null) detailCanvas.defaultUpperFocus.requestFocus();
            // Go finishes at once through the finish hook with no activity, so the
            // cached-representation clear and cursor hide run before Go returns.
            GoActivityFinished(null);
        }

        /// <summary>
        /// Shared finish step for Go. A non-null activity is first removed from the control's
        /// activity list. The detail canvas's cached representation is then dropped, and the wait
        /// cursor shown in Go is hidden.
        /// </summary>
        internal override void GoActivityFinished(PActivity activity) {
            if(activity != null) clientControl.Activities.Remove(activity);
            base.GoActivityFinished(activity);
            detailCanvas.ClearCachedRepresentation();
            ClientUtil.HideWaitCursor();
        }

        // Called on active view
        internal override void Leave() {
            // Undoes Go: priorities go back to 1, both buttons get their saved state, and the full
            // canvas is shown again.
            base.Leave();

            ClientUtil.ShowWaitCursor();
            FullNode fullNode = fullView.fullNode;

            // Fix for previous bug where explicitly changing focusables in detailCanvas will not update clientControl,
            //   and will not allow navigation.
            clientControl.FocusPriority = 1;
            // Every focus priority Go raised is set back to the fixed value 1, not to the value
            // before Go, so nested raises are not kept.
            clientControl.RecurseSetPriority(detailCanvas, 1);
            fullNode.Button4.FocusPriority  = 1;
            fullNode.ZButton.FocusPriority  = 1;
            fullNode.Button6.FocusPriority  = 1;
            fullNode.Button7.FocusPriority  = 1;
            fullNode.Button9.FocusPriority  = 1;
            if(fullNode.MMANode != null) fullNode.MMANode.FocusPriority = 1;

            // Restore focusables from detailCanvas
            fullNode.Button4.EnabledBitmap = _orig4ButtonImage;
            fullNode.Button4.EnabledFocusedBitmap = _orig4ButtonFocusedImage;
            fullNode.Button4.DisabledBitmap = _orig4ButtonDisabledImage;
            fullNode.Button4Handler = _orig4ButtonHandler;
            fullNode.Button4.enabled = _orig4ButtonEnabledState;
            fullNode.Button4.text = "Search";

            fullNode.Button6.EnabledBitmap = _orig6ButtonImage;
            fullNode.Button6.EnabledFocusedBitmap = _orig6ButtonFocusedImage;
            fullNode.Button6.DisabledBitmap = _orig6ButtonDisabledImage;
            fullNode.Button6Handler = _orig6ButtonHandler;
            fullNode.Button6.enabled = _orig6ButtonEnabledState;
            fullNode.Button6.text = "Send";

            fullNode.FullCanvas.Visible = true;
            // The canvas names the id of the element that should regain focus. If the full canvas
            // has a drawable with that id, currentDetailRect moves to it. The current vertical pan
            // is added back: a drawable at Y 100 with a pan of 30 gives Y 130.
            string currentFocus = detailCanvas.GetFocusAfterUse(detailCanvas);
            if(currentFocus != null) {
                Drawable focusDrawable = fullNode.FullCanvas.getDrawableById(currentFocus);
                if(focusDrawable != null) {
                    currentDetailRect = ClientUtil.LocalToAncestor(fullNode.FullCanvas.Parent, focusDrawable, new RectangleF(focusDrawable.x, focusDrawable.y, focusDrawable.width, focusDrawable.height));
                    currentDetailRect.Y += fullNode.CurrentVerticalPan;
                }
            }

            // The ad is unloaded after the focus rectangle is computed. Leave then finishes at
            // once through LeaveActivityFinished with no activity.
            _adDisplay.UnloadAd();
            LeaveActivityFinished(null);
        }

        // Called on active view
        internal override void Return(View prevView) {
            // Coming back to this view only reloads the ad and refocuses. The buttons still hold
            // the arrow setup from Go, because Leave has not run in between.
            base.Return(prevView);
            _adDisplay.LoadAd(ref fullView.fullNode);

            if(detailCanvas.defaultUpperFocus != null) detailCanvas.defaultUpperFocus.requestFocus();
            ReturnActivityFinished(null);
        }
        /// <summary>
        /// Adds nothing to the base behaviour.
        /// </summary>
        internal override void ReturnActivityFinished(PActivity activity) {
            base.ReturnActivityFinished(activity);
        }

        /// <summary>
        /// The full node's focus is cleared before the canvas is deactivated. With no canvas, both
        /// steps are skipped and focus stays as it is.
        /// </summary>
        internal override void DeactivateCanvases() {
            if(detailCanvas != null) { // Not null for ads
                fullView.fullNode.Focus = null;
                detailCanvas.OnDeactivate();
            }
        }
        internal override void ActivateCanvases() {
            if(detailCanvas != null) detailCanvas.OnActivate();
        }
        internal override void UnloadCanvases() {
            if(detailCanvas != null) detailCanvas.Unload();
        }
        internal override void LoadCanvases() {
            if(detailCanvas != null) detailCanvas.Load();
        }

        /// <summary>
        /// Removes the current canvas from its parent, then adds the new one at child index 1 of
        /// the full canvas's parent. It then pans the new canvas by minus the full node's vertical
        /// pan: a pan of 40 pans the new canvas by -40. A null newCanvas only removes the old one.
        /// </summary>
        internal void SetDetailCanvas(Canvas newCanvas) {
            if(detailCanvas != null) detailCanvas.RemoveFromParent();

            detailCanvas = newCanvas;
            if(detailCanvas != null) {
                fullView.fullNode.FullCanvas.Parent.AddChild(1, detailCanvas);
                float offset = fullView.fullNode.CurrentVerticalPan;
                fullView.fullNode.PanCanvas(detailCanvas, -offset, false);
            }
        }

        // ASSUMPTIONS
        //  canvas.OnPrevious will set the canvas property if onCanFire returns true

        internal void OnPreviousImpl(ClientEventArgs args) {
            // While another transition runs, the press is queued through the control and replayed
            // later. The view and focus checks are skipped until the replay.
            if(clientControl.InTransition) {
                clientControl.QueueEvent(new ClientEventHandler(OnPreviousImpl), null);
            } else {
                // Does nothing if another view became active, or if button 7, button 9 or the
                // rating menu has focus.
                if(! (clientControl.ActiveView is DetailView)) return;

                FullNode fullNode = fullView.fullNode;
                if(fullNode.Button7.hasFocus || fullNode.Button9.hasFocus || fullNode.RatingMenuDisplayed) return;

                // Runs only with a canvas and an enabled previous button. InTransition is set here
                // and cleared only by FireOnPrevious, so later presses are queued until that runs.
                if(detailCanvas != null && fullNode.Button4.enabled) {
                    ClientUtil.ShowWaitCursor();
                    clientControl.InTransition = true;
                    // Button 4 takes focus to show the arrow pressed. When the 200 activity
                    // finishes, UnflashArrow moves focus to ZButton.
                    fullNode.Button4.requestFocus();

                    PActivity flashArrow = new PActivity(200);
                    flashArrow.ActivityFinished = new ActivityFinishedDelegate(UnflashArrow);
                    clientControl.Root.AddActivity(flashArrow);

                    // The canvas swap waits for this duration-1 activity to finish rather than
                    // running inside this call.
                    PActivity lag = new PActivity(1);
                    lag.ActivityFinished = new ActivityFinishedDelegate(FireOnPrevious);
                    clientControl.Root.AddActivity(lag);

                    _adDisplay.LoadAd(ref fullView.fullNode);
                }
            }
        }
        /// <summary>
        /// Keyboard form of OnPreviousImpl. It returns true when the key counts as handled, so
        /// KeyDown then skips moving focus; false lets the Left key move focus. A queued press, or
        /// one made while this view is not active, also counts as handled.
        /// </summary>
        internal bool OnPrevious() {
            if(clientControl.InTransition) {
                clientControl.QueueEvent(new ClientEventHandler(OnPreviousImpl), null);
                return true;
            } else {
                if(! (clientControl.ActiveView is DetailView)) return true;

                FullNode fullNode = fullView.fullNode;
                if(fullNode.Button7.hasFocus || fullNode.Button9.hasFocus || fullNode.RatingMenuDisplayed) return false;

                if(detailCanvas != null && fullNode.Button4.enabled) {
                    OnPreviousImpl(null);
                    return true;
                } else {
                    return false;
                }
            }
        }
        private void FireOnPrevious(PActivity activity) {
            // The canvas builds the previous step's arguments. A null result changes nothing but
            // still ends the transition. A result with no canvas is only logged, yet its
            // previous/next flags are still applied to buttons 4 and 6.
            DetailEventArgs de = detailCanvas.OnPrevious();
            if(de != null) {
                if(de.canvas == null) ValsaVio.Diagnostics.LOG.INFO("Must set canvas property of DetailEventArgs in onPrevious event");
                else                  SetDetailCanvas(de.canvas);

                FullNode fullNode = fullView.fullNode;
                fullNode.Button4.enabled = de.previous;
                fullNode.Button6.enabled = de.next;
            }
            // The cursor hide and the cleared InTransition pair with OnPreviousImpl and run
            // whatever the result was, so queued events can proceed.
            ClientUtil.HideWaitCursor();
            clientControl.InTransition = false;
        }
        // ASSUMPTIONS
        //  canvas.OnNext will set the canvas property if onCanFire returns true

        internal void OnNextImpl(ClientEventArgs args) {
            if(clientControl.InTransition) {
                clientControl.QueueEvent(new ClientEventHandler(OnNextImpl), null);
            } else {
                if(! (clientControl.ActiveView is DetailView)) return;

                FullNode fullNode = fullView.fullNode;
                if(fullNode.Button7.hasFocus || fullNode.Button9.hasFocus || fullNode.RatingMenuDisplayed) return;
                
                if(detailCanvas != null && fullNode.Button6.enabled) {
                    ClientUtil.ShowWaitCursor();
                    clientControl.InTransition = true;
                    fullNode.Button6.requestFocus();

                    PActivity flashArrow = new PActivity(200);
                    flashArrow.ActivityFinished = new ActivityFinishedDelegate(UnflashArrow);
                    clientControl.Root.AddActivity(flashArrow);

                    PActivity lag = new PActivity(1);
                    lag.ActivityFinished = new ActivityFinishedDelegate(FireOnNext);
                    clientControl.Root.AddActivity(lag);

                    _adDisplay.LoadAd(ref fullView.fullNode);
                }
            }
        }
        /// <summary>
        /// Mirror of OnPrevious for the Right key and button 6.
        /// </summary>
        internal bool OnNext() {
            if(clientControl.InTransition) {
                clientControl.QueueEvent(new ClientEventHandler(OnNextImpl), null);
                return true;
            } else {
                if(! (clientControl.ActiveView is DetailView)) return true;

                FullNode fullNode = fullView.fullNode;
                if(fullNode.Button7.hasFocus || fullNode.Button9.hasFocus || fullNode.RatingMenuDisplayed) return false;

                if(detailCanvas != null && fullNode.Button6.enabled) {
                    OnNextImpl(null);
                    return true;
                } else {
                    return false;
                }
            }
        }
        private void FireOnNext(PActivity activity) {
            // Same handling as FireOnPrevious, with the canvas's OnNext result.
            DetailEventArgs de = detailCanvas.OnNext();
            if(de != null) {
                if(de.canvas == null) ValsaVio.Diagnostics.LOG.INFO("Must set canvas property of DetailEventArgs in onNext event");
                else                  SetDetailCanvas(de.canvas);

                FullNode fullNode = fullView.fullNode;
                fullNode.Button4.enabled = de.previous;
                fullNode.Button6.enabled = de.next;
            }
            ClientUtil.HideWaitCursor();
            clientControl.InTransition = false;
        }

        /// <summary>
        /// End of the arrow flash: focus moves to ZButton, not back to where it was before the
        /// press.
        /// </summary>
        private void UnflashArrow(PActivity activity) {
            fullView.fullNode.Focus = fullView.fullNode.ZButton;
        }

        // COLLISION
        //  no collision strategy needed because Y input always goes to leave/return

        internal override void KeyDown(Keys key) {
            // Keys are mapped onto the full node's buttons, so detail mode uses the same handlers
            // as clicks. Buttons 4 and 6 run the arrow handlers set in Go.
            FullNode fullNode = fullView.fullNode;

            switch(key) {
                // Allow hot keys; will handle ignores in GoHotKey
                case Keys.D1:
                case Keys.NumPad7:
                    fullNode.GoHotKey(1);
                    break;
                case Keys.D2:
                case Keys.NumPad8:
                    fullNode.GoHotKey(2);
                    break;
                case Keys.D3:
                case Keys.NumPad9:
                    fullNode.GoHotKey(3);
                    break;
                case Keys.NumPad4:
                case Keys.D4: // Search
                    fullNode.Button4.doClick();
                    break;
                case Keys.NumPad6:
                case Keys.D6: // Send
                    fullNode.Button6.doClick();
                    break;
                case Keys.NumPad1:
                case Keys.D7: // Check
                case Keys.F1:
                    fullNode.Button7.doClick();
                    break;
                // These keys are consumed with no action.
                case Keys.D8:
                case Keys.NumPad2:
                    break; //skip Function button
                case Keys.NumPad3:
                case Keys.D9: // Menu
                case Keys.F2:
                    fullNode.Button9.doClick();
                    break;

                case Keys.Escape:
                case Keys.Z:
                case Keys.D5:
                case Keys.NumPad5:
                    // Active View handles Z interception; must explicitly call ZButton
                    fullNode.ZButton.doClick();
                    break;
                // Enter clicks whatever the full node currently has focused.
                case Keys.Enter:
                    fullNode.ClickFocus();
                    break;
                
                case Keys.Left:
                case Keys.Right:
                case Keys.Up:
                case Keys.Down:
                    // Left and Right first try a previous/next step and move focus only when that
                    // step reports it was not handled. Up and Down always move focus. Focus moves
                    // within the detail canvas, and Down is only the default the inner switch
                    // always overwrites.
                    bool doMoveFocus = true;
                    switch(key) {
                        case Keys.Left:  doMoveFocus = !OnPrevious(); break;
                        case Keys.Right: doMoveFocus = !OnNext();     break;
                    }
                    if(doMoveFocus) {
                        FullNode.FocusDir dir = FullNode.FocusDir.Down;
                        switch(key) {
                            case Keys.Left:  dir = FullNode.FocusDir.Left;  break;
                            case Keys.Right: dir = FullNode.FocusDir.Right; break;
                            case Keys.Up:    dir = FullNode.FocusDir.Up;    break;
                            case Keys.Down:  dir = FullNode.FocusDir.Down;  break;
                        }
                        fullNode.MoveFocusImpl(new FullNode.MoveFocusArgs(dir, fullNode, detailCanvas));
                    }
                    break;
                default:
                    break; // ignore
            }
        }
    }

    /// <summary>
    /// Layout numbers per platform. Smartphone and PocketPC each have their own values and every
    /// other platform gets 0; each property checks the platform again on every read.
    /// </summary>
    public class DeviceConstants
    {
        public static int ZOOMSPACE_LABEL_SIZE {
            get {
                switch(PlatformDetector.Platform) { // PLATFORMDEP
                    case Platform.Smartphone: return 10;
                    case Platform.PocketPC:   return 12;
                    default:                  return 0;
                }
            }
        }
        public static int ZOOMSPACE_LABEL_XOFFSET
        {
            get
            {
                switch(PlatformDetector.Platform) { // PLATFORMDEP
                    case Platform.Smartphone: return 18;
                    case Platform.PocketPC:   return 18;
                    default:                  return 0;
                }
            }
        }
        public static int ZOOMSPACE_LABEL_YOFFSET
        {
            get
            {
                switch(PlatformDetector.Platform) { // PLATFORMDEP
                    case Platform.Smartphone: return 13;
                    case Platform.PocketPC:   return 13;
                    default:                  return 0;
                }
            }
        }
        public static int TEXTBOX_XOFFSET
        {
            get
            {
                switch(PlatformDetector.Platform) { // PLATFORMDEP
                    case Platform.Smartphone: return 1;
                    case Platform.PocketPC:   return 1;
                    default:                  return 0;
                }
            }
        }
        public static int TEXTBOX_YOFFSET
        {
            get
            {
                switch(PlatformDetector.Platform) { // PLATFORMDEP
                    case Platform.Smartphone: return 2;
                    case Platform.PocketPC:   return 1;
                    default:                  return 0;
                }
            }
        }
        public static int TEXTBOX_EDITING_XOFFSET
        {
            get
            {
                switch(PlatformDetector.Platform) { // PLATFORMDEP/DEVICEDEP
                    case Platform.Smartphone: return -2;
                    case Platform.PocketPC:   return 0;
                    default:                  return 0;
                }
            }
        }
        public static int TEXTBOX_EDITING_YOFFSET
        {
            get
            {
                switch(PlatformDetector.Platform) { // PLATFORMDEP
                    case Platform.Smartphone: return 2;
                    case Platform.PocketPC:   return 0;
                    default:                  return 0;
                }
            }
        }
        public static int LISTBOX_EDITING_XOFFSET
        {
            get
            {
                switch(PlatformDetector.Platform) {
                    case Platform.Smartphone: return 0;
                    case Platform.PocketPC:   return 2;
                    default:                  return 0;
                }
            }
        }
        public static int FULL_LABEL_FONTSIZE
        {
            get
            {
                switch(PlatformDetector.Platform) { // PLATFORMDEP
                    case Platform.Smartphone: return 9;
                    case Platform.PocketPC:   return 9;
                    default:                  return 0;
                }
            }
        }
        public static int FULL_LABEL_YOFFSET // stateTile
        {
            get {
                switch(PlatformDetector.Platform) { // PLATFORMDEP
                    case Platform.Smartphone: return 6;
                    case Platform.PocketPC:   return 7;
                    default:                  return 0;
                }
            }
        }
        /// <summary>
        /// Width 240 and height 320 are returned on every platform; the PocketPC case gives the
        /// same value as the default.
        /// </summary>
        public static int DeviceWidth {
            get { 
                switch(PlatformDetector.Platform) { // PLATFORMDEP
                    case Platform.PocketPC: return 240;
                    default:                return 240;
                }
            }
        }
        public static int DeviceHeight {
            get {
                switch(PlatformDetector.Platform) { // PLATFORMDEP
                    case Platform.PocketPC: return 320;
                    default:                return 320;
                }
            }
        }
    }

    /// <summary>
    /// The platform the callers test, read through DeviceData.PlatformDetector; the two enums
    /// list the same platforms in the same order.
    /// </summary>
    public class PlatformDetector
    {
        /// <summary>
        /// The cast keeps the numeric value of DeviceData.Platform, so the two enums must keep
        /// matching ordinals, for example Smartphone = 2.
        /// </summary>
        public static Platform Platform {
            get { return (Platform)DeviceData.PlatformDetector.GetPlatform(); }
        }
    }

    /// <summary>
    /// Wraps platform detection: managed OS and runtime versions, plus native SystemParametersInfo
    /// queries for the manufacturer, OEM info and platform type strings.
    /// </summary>
    public class DeviceData
    {
        public DeviceData()
        {
        }

        /// <summary>
        /// Values are 0 to 6 in declaration order, starting with PocketPC = 0.
        /// </summary>
        public enum Platform {
            PocketPC = 0,
            WindowsCE,
            Smartphone,
            Win32NT,
            Win32S,
            Win32Windows,
            Unknown
        }

        public class PlatformDetector
        {
            /// <summary>
            /// Native SystemParametersInfo from coredll.dll, which writes its string result into
            /// the StringBuilder. Its bool result is not checked by any caller here.
            /// </summary>
            [DllImport("coredll.dll", EntryPoint = "SystemParametersInfo", CharSet = CharSet.Auto)]
            private static extern bool Native_SystemParametersInfo(uint uiAction, uint uiParam, System.Text.StringBuilder pvParam, uint fWinIni);

            private static readonly uint SPI_GETOEMINFO = 0x0102;
            private static readonly uint SPI_GETPLATFORMTYPE = 0x0101;
            private static readonly uint SPI_GETPLATFORMMANUFACTURER = 0x0106;

            /// <summary>
            /// Each returns the ToString form of the matching Environment value, with no error
            /// handling.
            /// </summary>
            public static string GetOSVersionPlatform()
            {
                return Environment.OSVersion.Platform.ToString();
            }
            public static string GetOSVersionVersion()
            {
                return Environment.OSVersion.Version.ToString();
            }
            public static string GetEnvironmentVersion()
            {
                return Environment.Version.ToString();
            }

            /// <summary>
            /// Any exception from the native query is swallowed, so the method never throws. A null
            /// or empty result becomes "Unknown".
            /// </summary>
            public static string GetPlatformManufacturer()
            {
                string manu = null;

                try
                {
                    manu = _GETPLATFORMMANUFACTURER();
                }
                catch
                {
                }

                if (manu==null || manu.Length==0)
                    return "Unknown";
                else
                    return manu;
            }

            /// <summary>
            /// Same fallback as GetPlatformManufacturer, for the OEM info string.
            /// </summary>
            public static string GetOEMInfo()
            {
                string oem = null;

                try
                {
                    oem = _GETOEMINFO();
                }
                catch
                {
                }

                if (oem==null || oem.Length==0)
                    return "Unknown";
                else
                    return oem;
            }

            /// <summary>
            /// Maps the platform to a fixed name. Win32S has no case and falls to "Unknown", as
            /// does any exception.
            /// </summary>
            public static string GetPlatformName()
            {
                try
                {
                    switch (GetPlatform())
                    {
                        case Platform.PocketPC:
                            return "PocketPC";
                        case Platform.Smartphone:
                            return "Smartphone";
                        case Platform.Win32NT:
                            return "Win32NT";
                        case Platform.Win32Windows:
                            return "Win32Windows";
                        case Platform.WindowsCE:
                            return "WindowsCE";
                        case Platform.Unknown:
                            return "Unknown";
                        default:
                            return "Unknown";
                    }
                }
                catch
                {
                }
                return "Unknown";
            }

            /// <summary>
            /// On desktop Windows the managed PlatformID is mapped directly. WinCE, and Unix where
            /// the device stand-in serves the native call, ask the native call. Any exception, and
            /// any other PlatformID, gives Unknown.
            /// </summary>
            public static Platform GetPlatform()
            {
                // Unknown stays the result for any PlatformID not listed and whenever the native
                // call throws, because the catch swallows it.
                Platform platform = Platform.Unknown;

                try
                {
                    switch (Environment.OSVersion.Platform)
                    {
                        case System.PlatformID.Win32NT:
                            platform = Platform.Win32NT;
                            break;

                        case System.PlatformID.Win32S:
                            platform = Platform.Win32S;
                            break;

                        case System.PlatformID.Win32Windows:
                            platform = Platform.Win32Windows;
                            break;

                        // Off the device (Mono on Unix) the device stand-in answers as the device.
                        case System.PlatformID.Unix:
                        case System.PlatformID.WinCE:
                            platform = _GETPLATFORMTYPE();
                            break;
                    }
                }
                catch
                {
                }

                return platform;
            }

            /// <summary>
            /// Reads into a 256-character buffer. If the call fails, the buffer stays empty and an
            /// empty string comes back.
            /// </summary>
            private static string _GETPLATFORMMANUFACTURER()
            {
                System.Text.StringBuilder output = new System.Text.StringBuilder(256);

                Native_SystemParametersInfo(SPI_GETPLATFORMMANUFACTURER, 256, output, 0);

                return output.ToString();
            }

            /// <summary>
            /// Same as above with a 200-character buffer.
            /// </summary>
            private static string _GETOEMINFO()
            {
                System.Text.StringBuilder output = new System.Text.StringBuilder(200);

                Native_SystemParametersInfo(SPI_GETOEMINFO, 200, output, 0);

                return output.ToString();
            }

            /// <summary>
            /// WindowsCE is the default. Only the exact, case-sensitive strings "PocketPC" and
            /// "SmartPhone" change it, so an empty or failed read gives WindowsCE.
            /// </summary>
            private static Platform _GETPLATFORMTYPE()
            {
                Platform retval = Platform.WindowsCE;
                System.Text.StringBuilder output = new System.Text.StringBuilder(200);

                Native_SystemParametersInfo(SPI_GETPLATFORMTYPE, 200, output, 0);

                switch (output.ToString())
                {
                    case "PocketPC":
                        retval = Platform.PocketPC;
                        break;
                    case "SmartPhone":
                        retval = Platform.Smartphone;
                        break;
                }
                return retval;
            }
        }
    }

}
