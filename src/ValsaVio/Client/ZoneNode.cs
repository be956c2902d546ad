/*
 * Builds and runs one zone screen: a full-screen node that lays up to four quarter canvases out in
 * a 2x2 grid, with a 3x3 keypad of buttons in the middle, a menu button at the bottom, optional
 * left and right banners, and bars and lines for two screen orientations. The constructor loads
 * bitmaps that all instances share, creates the buttons and places them. Tiles are attached later
 * through AddQuarterCanvas, which wraps each canvas in a clip whose taps run the matching corner
 * button's handler. Every button handler ignores presses while the pan listener is dragging and
 * queues them while the control is in a transition; otherwise it pushes or pops a view or asks the
 * ZoneView to move. Network-wait indicators share one flashing activity, and focus is exposed as a
 * button number from 0 to 9.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Microsoft.Win32;
using GARREREN.LORRILIO.PocketPiccolo;
using GARREREN.LORRILIO.PocketPiccolo.Nodes;
using GARREREN.LORRILIO.PocketPiccolo.Events;
using GARREREN.LORRILIO.PocketPiccolo.Util;
using GARREREN.LORRILIO.PocketPiccolo.Activities;

namespace ValsaVio.Client
{
  /// <summary>
  /// Acts as the focus manager for its own keypad: the Focus getter turns _activeButtonNum into a
  /// button through GetButton, and the setter passes the chosen button's number to the ZoneView.
  /// </summary>
  public class ZoneNode : PNode, IFocusManager
  {
    /// <summary>
    /// Assigned from outside through the ZoneView property; while it is null the keypad and quarter
    /// handlers do nothing.
    /// </summary>
    ZoneView _zoneView;
    /// <summary>
    /// Parent of every bar and line path, so a resize can drop them all with one RemoveAllChildren
    /// call.
    /// </summary>
    PNode _decorationNode;
    /// <summary>
    /// Indexed by quartile 1 to 4; slot 0 is never filled, which is why the array has five entries.
    /// </summary>
    PClip[] _clipNodes;
    /// <summary>
    /// Same indexing as _clipNodes: slot 0 unused, slots 1 to 4 hold the canvas shown in that
    /// quarter.
    /// </summary>
    Canvas[] _quarterCanvases;
    /// <summary>
    /// Its Dragging flag makes every button handler ignore a mouse-up that ends a pan.
    /// </summary>
    ZonePanListener _zonePanListener;

    /// <summary>
    /// Centre key of the 3x3 grid, reported as number 5 by GetButton and the Focus setter.
    /// </summary>
    Button _zButton;
    Button _button1;
    Button _button2;
    Button _button3;
    Button _button4;
    Button _button6;
    Button _button7;
    Button _button8;
    Button _button9;
    /// <summary>
    /// Bottom menu button, reported as number 0.
    /// </summary>
    Button _zeroMenu;
    /// <summary>
    /// SetButtonState and LoadInterface give special handling only to values 1 to 4; any other
    /// value leaves the arrow bitmaps unchanged.
    /// </summary>
    int _zoneNum;

    /// <summary>
    /// One activity shared by all indicators; it is created with the first visible indicator and
    /// terminated once slots 1 to 4 are all empty.
    /// </summary>
    PActivity _waitingOnNetworkActivity;
    /// <summary>
    /// Indexed by quartile like _clipNodes; a null slot means no indicator is shown for that
    /// quarter.
    /// </summary>
    ZoomSpaceNode.WaitingOnNetworkIndicator[] _waitingOnNetworkIndicators;

    /// <summary>
    /// Holds -1 until LoadInterface has built the buttons, then 1; GetButton returns null for -1,
    /// so Focus yields null before setup.
    /// </summary>
    int _activeButtonNum;

    /// <summary>
    /// Null whenever the store has no banner key; UpdateUIPosition skips a null banner.
    /// </summary>
    Image _leftBannerImage = null;
    Image _rightBannerImage = null;

    // Static resources -- never changed
    static ZZBitmap _button1Image;
    /// <summary>
    /// Keys come in normal, focused and disabled variants; SetButtonState swaps EnabledBitmap
    /// between the normal and disabled images for buttons 2, 4, 6 and 8.
    /// </summary>
    static ZZBitmap _button1ImageFocused;
    static ZZBitmap _button1ImageDisabled;

    static ZZBitmap _button2Image;
    static ZZBitmap _button2ImageFocused;
    static ZZBitmap _button2ImageDisabled;

    static ZZBitmap _button3Image;
    static ZZBitmap _button3ImageFocused;
    static ZZBitmap _button3ImageDisabled;

    static ZZBitmap _button4Image;
    static ZZBitmap _button4ImageFocused;
    static ZZBitmap _button4ImageDisabled;

    /// <summary>
    /// The centre key has no disabled image, and _zButton is built with null in that slot.
    /// </summary>
    static ZZBitmap _button5Image;
    static ZZBitmap _button5ImageFocused;

    static ZZBitmap _button6Image;
    static ZZBitmap _button6ImageFocused;
    static ZZBitmap _button6ImageDisabled;

    static ZZBitmap _button7Image;
    static ZZBitmap _button7ImageFocused;
    static ZZBitmap _button7ImageDisabled;

    static ZZBitmap _button8Image;
    static ZZBitmap _button8ImageFocused;
    static ZZBitmap _button8ImageDisabled;

    static ZZBitmap _button9Image;
    static ZZBitmap _button9ImageFocused;
    static ZZBitmap _button9ImageDisabled;

    private ValsaVioControl _clientControl;
    internal ValsaVioControl clientControl
    {
      get
      {
        return _clientControl;
      }
    }

    /// <summary>
    /// LoadInterface has to run before _button1.OnFocusGained, because it is what creates _button1.
    /// _activeButtonNum is then set to 1 so that the Focus getter agrees with the button drawn as
    /// focused.
    /// </summary>
    internal ZoneNode(ValsaVioControl clientControl, int zoneNum)
    {
      _clientControl = clientControl;
      _zoneNum = zoneNum;
      _activeButtonNum = -1;
      _waitingOnNetworkIndicators = new ZoomSpaceNode.WaitingOnNetworkIndicator[5];
      _clipNodes = new PClip[5];
      _quarterCanvases = new Canvas[5];

      LoadInterface(zoneNum);
      _activeButtonNum = 1;
      _button1.OnFocusGained();

      // Gives a readable tag, for example "zone3" for zone number 3.
      Tag = "zone" + zoneNum;
      // The pan listener is attached to the node itself, so it sees input that reaches any child
      // as well as the node's empty area.
      _zonePanListener = new ZonePanListener(clientControl, this);
      this.AddInputEventListener(_zonePanListener);
    }

    internal ZoneView ZoneView
    {
      get { return _zoneView; }
      set { _zoneView = value; }
    }

    internal int ZoneNum
    {
      get { return _zoneNum; }
    }

    internal ZonePanListener ZonePaneListener
    {
      get { return _zonePanListener; }
    }

    /// <summary>
    /// Recomputes the look of the four arrow keys (2, 4, 6, 8, whose handlers call GoUp, GoLeft,
    /// GoRight and GoDown). Only EnabledBitmap is assigned here.
    /// </summary>
    internal void SetButtonState()
    {
      // A locked zone shows all four arrows with their disabled images, whatever the zone number.
      if (clientControl.IsZoneLocked(ZoneNum))
      {
        _button2.EnabledBitmap = _button2ImageDisabled;
        _button4.EnabledBitmap = _button4ImageDisabled;
        _button6.EnabledBitmap = _button6ImageDisabled;
        _button8.EnabledBitmap = _button8ImageDisabled;
      }
      else
      {
        // Each zone number shows two arrows disabled. For example, zone 1 disables 2 and 4 and
        // keeps 6 and 8; zone 4 keeps 2 and 4 and disables 6 and 8.
        switch (ZoneNum)
        {
          case 1:
            _button2.EnabledBitmap = _button2ImageDisabled;
            _button4.EnabledBitmap = _button4ImageDisabled;
            _button6.EnabledBitmap = _button6Image;
            _button8.EnabledBitmap = _button8Image;
            break;
          case 2:
            _button2.EnabledBitmap = _button2ImageDisabled;
            _button4.EnabledBitmap = _button4Image;
            _button6.EnabledBitmap = _button6ImageDisabled;
            _button8.EnabledBitmap = _button8Image;
            break;
          case 3:
            _button2.EnabledBitmap = _button2Image;
            _button4.EnabledBitmap = _button4ImageDisabled;
            _button6.EnabledBitmap = _button6Image;
            _button8.EnabledBitmap = _button8ImageDisabled;
            break;
          case 4:
            _button2.EnabledBitmap = _button2Image;
            _button4.EnabledBitmap = _button4Image;
            _button6.EnabledBitmap = _button6ImageDisabled;
            _button8.EnabledBitmap = _button8ImageDisabled;
            break;
        }
      }
    }

    /// <summary>
    /// Shows or hides the flashing indicator over one quarter (1 to 4). A request to show it takes
    /// effect only if that quarter's tile still reports WaitingOnNetwork. The canvas for the
    /// quarter must already be attached, since its tile and clip are read.
    /// </summary>
    internal void SetWaitingOnNetwork(int quartile, bool waiting)
    {
      if (waiting)
      {
        // Reads _quarterCanvases[quartile], so AddQuarterCanvas must have filled this slot first.
        if (_quarterCanvases[quartile].tile.WaitingOnNetwork)
        {
          if (_waitingOnNetworkIndicators[quartile] == null)
          {
            // The indicator copies the clip's full bounds so that it covers exactly the quarter it
            // reports on.
            _waitingOnNetworkIndicators[quartile] = new ZoomSpaceNode.WaitingOnNetworkIndicator();
            _waitingOnNetworkIndicators[quartile].Bounds = _clipNodes[quartile].FullBounds;
            AddChild(_waitingOnNetworkIndicators[quartile]);
          }
          // A repeated call for a quarter that already has an indicator adds nothing, but it still
          // starts the activity if none is running.
          if (_waitingOnNetworkActivity == null)
          {
            // In Piccolo terms, a duration of -1 with a 500 ms step means the activity steps twice
            // a second until Terminate is called.
            _waitingOnNetworkActivity = new PActivity(-1, 500, PUtil.CurrentTimeMillis);
            _waitingOnNetworkActivity.ActivityStepped = new ActivitySteppedDelegate(WaitingOnNetworkFlashStep);
            Root.AddActivity(_waitingOnNetworkActivity);
          }
        }
      }
      else
      {
        if (_waitingOnNetworkIndicators[quartile] != null)
        {
          _waitingOnNetworkIndicators[quartile].RemoveFromParent();
          _waitingOnNetworkIndicators[quartile] = null;
        }
        // Checks only slots 1 to 4, since slot 0 is never used. The activity stops only when no
        // quarter still has an indicator.
        if (_waitingOnNetworkActivity != null
            && _waitingOnNetworkIndicators[1] == null
            && _waitingOnNetworkIndicators[2] == null
            && _waitingOnNetworkIndicators[3] == null
            && _waitingOnNetworkIndicators[4] == null)
        {
          _waitingOnNetworkActivity.Terminate();
          _waitingOnNetworkActivity = null;
        }
      }
    }

    /// <summary>
    /// Each step inverts Hilite on every present indicator. With the 500 ms step, each indicator is
    /// lit for 500 ms and unlit for 500 ms, and all of them blink in step.
    /// </summary>
    void WaitingOnNetworkFlashStep(PActivity activity)
    {
      for (int i = 1; i <= 4; i++)
      {
        ZoomSpaceNode.WaitingOnNetworkIndicator indicator = _waitingOnNetworkIndicators[i];
        if (indicator != null) indicator.Hilite = !indicator.Hilite;
      }
    }

    /// <summary>
    /// Attaches a tile's quarter canvas to quarter 1 to 4. It records this node and the quarter on
    /// the tile, scales the canvas, and wraps it in a clip the size of one quarter that is
    /// positioned by PositionQuarterView.
    /// </summary>
    internal void AddQuarterCanvas(Tile tile, int quartile)
    {
      Canvas canvas = tile.quarterCanvas;
      tile.ZoneNode = this;
      tile.Quartile = quartile;

      // scale the canvas to fit the view dimensions.
      _quarterCanvases[quartile] = canvas;
      canvas.ScaleCanvasToFit();

      PClip clip = new PClip();
      clip.Bounds = new RectangleF(0, 0, clientControl.QuarterCanvasWidth, clientControl.QuarterCanvasHeight);
      PositionQuarterView(clip, _zoneNum, quartile);
      clip.AddChild(canvas);
      AddChild(clip);
      // The decoration node was added first, so moving the clip to the back places it behind the
      // decorations, buttons, banners and indicators alike.
      clip.MoveToBack();
      _clipNodes[quartile] = clip;
      // A tap on a quarter runs the same handler as its corner key: quartile 1 maps to button 1, 2
      // to 3, 3 to 7 and 4 to 9. Each of those handlers opens a FullView for that quarter.
      switch (quartile)
      {
        case 1:
          clip.MouseUp += new PInputEventHandler(button1_MouseUp);
          break;
        case 2:
          clip.MouseUp += new PInputEventHandler(button3_MouseUp);
          break;
        case 3:
          clip.MouseUp += new PInputEventHandler(button7_MouseUp);
          break;
        case 4:
          clip.MouseUp += new PInputEventHandler(button9_MouseUp);
          break;
      }
    }

    /// <summary>
    /// Clears whichever slot holds this tile's canvas and then removes the canvas's parent, which
    /// is the clip added in AddQuarterCanvas.
    /// </summary>
    internal void RemoveQuarterCanvas(Tile tile)
    {
      Canvas canvas = tile.quarterCanvas;
      for (int i = 1; i <= 4; i++)
        if (_quarterCanvases[i] == canvas)
        {
          _quarterCanvases[i] = null;
          _clipNodes[i] = null;
          break;
        }
      // This runs even if no slot matched, and it relies on canvas.Parent being a child of this
      // node.
      RemoveChild(canvas.Parent);
    }

    /// <summary>
    /// Places a quarter in the 2x2 grid. hOffset centres the two columns plus the gap on the
    /// screen. For example, width 320, quarter width 140 and gap 8 give (320 - 288) / 2 = 16, so
    /// the columns start at x 16 and 164. The rows start at 0 and at height + ZoneVGap. Any
    /// quartile outside 1 to 4 lands at (0, 0).
    /// </summary>
    private void PositionQuarterView(PNode node, int zoneNum, int quartile)
    {
      int width = clientControl.QuarterCanvasWidth;
      int height = clientControl.QuarterCanvasHeight;
      int hOffset = (clientControl.ScreenDim.Width - (2 * clientControl.QuarterCanvasWidth + clientControl.ZoneHGap)) / 2;
      float x = 0.0f;
      float y = 0.0f;
      switch (quartile)
      {
        case 1:
          x = hOffset;
          y = 0.0f;
          break;
        case 2:
          x = hOffset + width + clientControl.ZoneHGap;
          y = 0.0f;
          break;
        case 3:
          x = hOffset;
          y = height + clientControl.ZoneVGap;
          break;
        case 4:
          x = hOffset + width + clientControl.ZoneHGap;
          y = height + clientControl.ZoneVGap;
          break;
      }
      ClientUtil.SetMatrixToBounds(node, x, y, width, height);
    }

    static System.Drawing.Graphics GRAPHICS = System.Drawing.Graphics.FromImage(new System.Drawing.Bitmap(1, 1));

    /// <summary>
    /// Lets a caller run the button 2, 4, 6 or 8 handler with GoFullZone set to false. Plain event
    /// args count as true.
    /// </summary>
    internal class GoEventArgs : PInputEventArgs
    {
      internal bool GoFullZone;

      internal GoEventArgs(bool goFullZone)
        : base(null, null, PInputType.Focus)
      { GoFullZone = goFullZone; }

    }

    /// <summary>
    /// Returns null for quartiles above 4 and for slot 0, which is never filled.
    /// </summary>
    internal Canvas GetQuarterCanvas(int quartile)
    {
      if (quartile <= 4)
        return _quarterCanvases[quartile];
      else
        return null;
    }

    /// <summary>
    /// Numbers follow the 3x3 keypad read row by row, with 5 as the centre key and 0 as the menu.
    /// Any other number returns null.
    /// </summary>
    internal Button GetButton(int buttonNum)
    {
      switch (buttonNum)
      {
        case 0:
          return _zeroMenu;
        case 1:
          return _button1;
        case 2:
          return _button2;
        case 3:
          return _button3;
        case 4:
          return _button4;
        case 5:
          return _zButton;
        case 6:
          return _button6;
        case 7:
          return _button7;
        case 8:
          return _button8;
        case 9:
          return _button9;
      }
      return null;
    }

    internal Button ZeroMenu
    {
      get
      {
        return _zeroMenu;
      }
    }

    /// <summary>
    /// In Piccolo, returning true makes this node itself count as picked when a point inside its
    /// bounds hits no child, so the pan listener gets presses on empty areas too.
    /// </summary>
    protected override bool PickAfterChildren(PPickPath pickPath)
    {
      return true;
    }

    /// <summary>
    /// Rebuilds the layout after a screen change. The menu images are refreshed first because their
    /// size feeds UpdateUIPosition. Buttons are placed before the decorations are rebuilt, because
    /// UpdateDecorationLines reads _zeroMenu.Y.
    /// </summary>
    internal void ScreenDimensionsUpdated(int zoneNum)
    {
      _zeroMenu.EnabledBitmap = clientControl.ZeroMenuImage;
      _zeroMenu.EnabledFocusedBitmap = clientControl.ZeroMenuFocusedImage;

      UpdateUIPosition();

      for (int i = 1; i <= 4; i++)
        if (_clipNodes[i] != null)
          PositionQuarterView(_clipNodes[i], _zoneNum, i);
      // Clears the old paths first; without this, each call would stack a second set of bars and
      // lines.
      _decorationNode.RemoveAllChildren();
      UpdateDecorationBars();
      UpdateDecorationLines();
    }

    /// <summary>
    /// Builds the node's children in a fixed order: decoration node, bars, keypad, menu, banners,
    /// then layout and lines.
    /// </summary>
    private void LoadInterface(int zoneNum)
    {
      StorageNode store = ValsaVioControl.Store;
      // Keys take the form "/" + StoreUIZoneNodeRes + "/Zone-N" with an optional "-Focused" or
      // "-Disabled" suffix.
      String imagePrefix = "/" + clientControl.StoreUIZoneNodeRes;
      // The images are static, so only the first ZoneNode loads them, and later instances reuse
      // the same images.
      if (_button1Image == null)
      {
        _button1Image = store.BitmapItem(imagePrefix + "/Zone-1");
        _button1ImageFocused = store.BitmapItem(imagePrefix + "/Zone-1-Focused");
        _button1ImageDisabled = store.BitmapItem(imagePrefix + "/Zone-1-Disabled");

        _button2Image = store.BitmapItem(imagePrefix + "/Zone-2");
        _button2ImageFocused = store.BitmapItem(imagePrefix + "/Zone-2-Focused");
        _button2ImageDisabled = store.BitmapItem(imagePrefix + "/Zone-2-Disabled");

        _button3Image = store.BitmapItem(imagePrefix + "/Zone-3");
        _button3ImageFocused = store.BitmapItem(imagePrefix + "/Zone-3-Focused");
        _button3ImageDisabled = store.BitmapItem(imagePrefix + "/Zone-3-Disabled");

        _button4Image = store.BitmapItem(imagePrefix + "/Zone-4");
        _button4ImageFocused = store.BitmapItem(imagePrefix + "/Zone-4-Focused");
        _button4ImageDisabled = store.BitmapItem(imagePrefix + "/Zone-4-Disabled");

        _button5Image = store.BitmapItem(imagePrefix + "/Zone-5");
        _button5ImageFocused = store.BitmapItem(imagePrefix + "/Zone-5-Focused");

        _button6Image = store.BitmapItem(imagePrefix + "/Zone-6");
        _button6ImageFocused = store.BitmapItem(imagePrefix + "/Zone-6-Focused");
        _button6ImageDisabled = store.BitmapItem(imagePrefix + "/Zone-6-Disabled");

        _button7Image = store.BitmapItem(imagePrefix + "/Zone-7");
        _button7ImageFocused = store.BitmapItem(imagePrefix + "/Zone-7-Focused");
        _button7ImageDisabled = store.BitmapItem(imagePrefix + "/Zone-7-Disabled");

        _button8Image = store.BitmapItem(imagePrefix + "/Zone-8");
        _button8ImageFocused = store.BitmapItem(imagePrefix + "/Zone-8-Focused");
        _button8ImageDisabled = store.BitmapItem(imagePrefix + "/Zone-8-Disabled");

        _button9Image = store.BitmapItem(imagePrefix + "/Zone-9");
        _button9ImageFocused = store.BitmapItem(imagePrefix + "/Zone-9-Focused");
        _button9ImageDisabled = store.BitmapItem(imagePrefix + "/Zone-9-Disabled");
      }

      // The node covers the whole screen, and that is the area PickAfterChildren claims for the
      // pan listener.
      Bounds = new RectangleF(0, 0, clientControl.ScreenDim.Width, clientControl.ScreenDim.Height);
      this.BoundsContainsChildren = true;

      // create the decoration nodes first so they aren't picked
      _decorationNode = new PNode();
      _decorationNode.Width = 1;
      _decorationNode.Height = 1;
      AddChild(_decorationNode);

      // Bars need only screen and quarter sizes, so they can be built before the buttons exist.
      UpdateDecorationBars();

      _button1 = new Button(ButtonType.simple, _button1Image, _button1ImageFocused, _button1ImageDisabled);
      _button1.MouseUp += new PInputEventHandler(button1_MouseUp);
      AddChild(_button1);

      _button2 = new Button(ButtonType.simple, _button2Image, _button2ImageFocused, _button2ImageDisabled);
      _button2.MouseUp += new PInputEventHandler(button2_MouseUp);
      // These initial disabled images match the unlocked case of SetButtonState for zones 1 to 4,
      // without checking the lock.
      if (_zoneNum == 1 || _zoneNum == 2)
        _button2.EnabledBitmap = _button2ImageDisabled;
      AddChild(_button2);

      _button3 = new Button(ButtonType.simple, _button3Image, _button3ImageFocused, _button3ImageDisabled);
      _button3.MouseUp += new PInputEventHandler(button3_MouseUp);
      AddChild(_button3);

      _button4 = new Button(ButtonType.simple, _button4Image, _button4ImageFocused, _button4ImageDisabled);
      _button4.MouseUp += new PInputEventHandler(button4_MouseUp);
      if (_zoneNum == 1 || _zoneNum == 3)
        _button4.EnabledBitmap = _button4ImageDisabled;
      AddChild(_button4);

      _zButton = new Button(ButtonType.simple, _button5Image, _button5ImageFocused, null);
      _zButton.MouseUp += new PInputEventHandler(zButton_MouseUp);
      AddChild(_zButton);

      _button6 = new Button(ButtonType.simple, _button6Image, _button6ImageFocused, _button6ImageDisabled);
      _button6.MouseUp += new PInputEventHandler(button6_MouseUp);
      if (_zoneNum == 2 || _zoneNum == 4)
        _button6.EnabledBitmap = _button6ImageDisabled;
      AddChild(_button6);

      _button7 = new Button(ButtonType.simple, _button7Image, _button7ImageFocused, _button7ImageDisabled);
      _button7.MouseUp += new PInputEventHandler(button7_MouseUp);
      AddChild(_button7);

      _button8 = new Button(ButtonType.simple, _button8Image, _button8ImageFocused, _button8ImageDisabled);
      _button8.MouseUp += new PInputEventHandler(button8_MouseUp);
      if (_zoneNum == 3 || _zoneNum == 4)
        _button8.EnabledBitmap = _button8ImageDisabled;
      AddChild(_button8);

      _button9 = new Button(ButtonType.simple, _button9Image, _button9ImageFocused, _button9ImageDisabled);
      _button9.MouseUp += new PInputEventHandler(button9_MouseUp);
      AddChild(_button9);

      _zeroMenu = new Button(ButtonType.simple, clientControl.ZeroMenuImage, clientControl.ZeroMenuFocusedImage, null);
      _zeroMenu.MouseUp += new PInputEventHandler(zeroMenu_MouseUp);
      AddChild(_zeroMenu);

      LoadLeftBanner();

      LoadRightBanner();

      // Runs after every button and banner exists, because it reads their widths and heights.
      UpdateUIPosition();

      // Must follow UpdateUIPosition, because the lines are placed from _zeroMenu.Y.
      UpdateDecorationLines();

      // Brings the centre key in front of every other child, so it is drawn on top and picked
      // first where it overlaps.
      _zButton.MoveToFront();
    }

    /// <summary>
    /// Replaces the left banner. Any previous image is removed, and a new one is added only if the
    /// store root has the key, so calling this again reloads it.
    /// </summary>
    internal void LoadLeftBanner()
    {
      if (_leftBannerImage != null)
      {
        RemoveChild(_leftBannerImage);
        _leftBannerImage = null;
      }
      string bannerID = "UI/Common/zoneview-left-banner";
      IStorageProvider item = ClientStore._Root.FindKey(bannerID);
      if (item != null)
      {
        ZZBitmap image = ValsaVioControl.Store.BitmapItem(bannerID);
        _leftBannerImage = new Image(image);
        AddChild(_leftBannerImage);
        // Repositions at once so that a banner loaded after construction lands in the right place.
        UpdateUIPosition();
      }
    }

    /// <summary>
    /// Same as LoadLeftBanner, for the right banner key.
    /// </summary>
    internal void LoadRightBanner()
    {
      if (_rightBannerImage != null)
      {
        RemoveChild(_rightBannerImage);
        _rightBannerImage = null;
      }
      string bannerID = "UI/Common/zoneview-right-banner";
      IStorageProvider item = ClientStore._Root.FindKey(bannerID);
      if (item != null)
      {
        ZZBitmap image = ValsaVioControl.Store.BitmapItem(bannerID);
        _rightBannerImage = new Image(image);
        AddChild(_rightBannerImage);
        UpdateUIPosition();
      }
    }


    /// <summary>
    /// Centres the 3x3 grid: its width comes from the top row and its height from the left column.
    /// For example, on a 240x320 screen with 40 px keys, buttonsW = 120 gives X = 60, and buttonsH
    /// = 120 gives Y = (320 - 18) / 2 - 60 = 91. The 18 px is taken off the height before centring.
    /// The other keys are then chained off button 1.
    /// </summary>
    private void UpdateUIPosition()
    {
      float buttonsW = _button1.width + _button2.width + _button3.width;
      float buttonsH = _button1.height + _button4.height + _button7.height;

      float zeroMenuGap = 18;

      _button1.X = clientControl.ScreenDim.Width / 2 - buttonsW / 2;
      _button1.Y = (clientControl.ScreenDim.Height - zeroMenuGap) / 2 - buttonsH / 2;
      _button2.X = _button1.X + _button1.width;
      _button2.Y = _button1.Y;
      _button3.X = _button2.X + _button2.width;
      _button3.Y = _button1.Y;
      _button4.X = _button1.X;
      _button4.Y = _button1.Y + _button1.height;
      _zButton.X = _button2.X;
      _zButton.Y = _button4.Y;
      _button6.X = _button3.X;
      _button6.Y = _zButton.Y;
      _button7.X = _button4.X;
      _button7.Y = _button4.Y + _button4.height;
      _button8.X = _zButton.X;
      _button8.Y = _button7.Y;
      _button9.X = _button6.X;
      _button9.Y = _button8.Y;
      // The menu button is centred horizontally and sits flush with the bottom edge of the screen.
      _zeroMenu.X = clientControl.ScreenDim.Width / 2 - _zeroMenu.width / 2;
      _zeroMenu.Y = clientControl.ScreenDim.Height - _zeroMenu.height;

      int hOffset = (clientControl.ScreenDim.Width - (2 * clientControl.QuarterCanvasWidth + clientControl.ZoneHGap)) / 2;
      int bannerMargin = 2;
      if (_leftBannerImage != null)
      {
        // The left banner is centred horizontally in the gap between the left column's edge
        // (hOffset) and the left side of the keypad.
        _leftBannerImage.x = hOffset + (_button4.X - hOffset - _leftBannerImage.Width) / 2;
        _leftBannerImage.y = _zButton.Y + (_leftBannerImage.Height - _zButton.Height) / 2 - bannerMargin;
      }

      if (_rightBannerImage != null)
      {
        // The right banner is centred between the right side of button 6 and the right column's
        // edge (screen width minus hOffset).
        _rightBannerImage.x = _button6.X + _button6.Width + (clientControl.ScreenDim.Width - _button6.X - _button6.Width - hOffset - _rightBannerImage.Width) / 2;
        _rightBannerImage.y = _zButton.Y + (_rightBannerImage.Height - _zButton.Height) / 2 - bannerMargin;
      }
    }

    /// <summary>
    /// Adds 32 px filled bars for the two known resolutions; any other resolution gets no bars. In
    /// portrait, four bars the width of a quarter sit at the screen's left and right edges,
    /// starting at y = QuarterCanvasHeight, with the second pair 32 px below the first. In
    /// landscape, four bars 32 px wide run beside the inner edges of the columns, in the top row
    /// and flush with the screen bottom.
    /// </summary>
    private void UpdateDecorationBars()
    {
      int hOffset = (clientControl.ScreenDim.Width - (2 * clientControl.QuarterCanvasWidth + clientControl.ZoneHGap)) / 2;
      switch (clientControl.ScreenResolution)
      {
        case ValsaVioControl.ScreenResolutions.SR240x320:
          Path decoration1 = Path.createRectangle(0, clientControl.QuarterCanvasHeight, clientControl.QuarterCanvasWidth, 32);
          decoration1.Brush = new SolidBrush(Constants.ZONE_BAR_COLOR);
          decoration1.pen = null;
          _decorationNode.AddChild(decoration1);

          Path decoration2 = Path.createRectangle(clientControl.ScreenDim.Width - clientControl.QuarterCanvasWidth, clientControl.QuarterCanvasHeight, clientControl.QuarterCanvasWidth, 32);
          decoration2.Brush = new SolidBrush(Constants.ZONE_BAR_COLOR);
          decoration2.pen = null;
          _decorationNode.AddChild(decoration2);

          // Placed from the first bar's Y and Height, so it starts 32 px below that bar's bottom
          // edge.
          Path decoration3 = Path.createRectangle(0, decoration1.Y + decoration1.Height + 32, clientControl.QuarterCanvasWidth, 32);
          decoration3.Brush = new SolidBrush(Constants.ZONE_BAR_COLOR);
          decoration3.pen = null;
          _decorationNode.AddChild(decoration3);

          Path decoration4 = Path.createRectangle(clientControl.ScreenDim.Width - clientControl.QuarterCanvasWidth, decoration1.Y + decoration1.Height + 32, clientControl.QuarterCanvasWidth, 32);
          decoration4.Brush = new SolidBrush(Constants.ZONE_BAR_COLOR);
          decoration4.pen = null;
          _decorationNode.AddChild(decoration4);
          break;

        case ValsaVioControl.ScreenResolutions.SR320x240:
          Path decoration5 = Path.createRectangle(hOffset + clientControl.QuarterCanvasWidth, 0, 32, clientControl.QuarterCanvasHeight);
          decoration5.Brush = new SolidBrush(Constants.ZONE_BAR_COLOR);
          decoration5.pen = null;
          _decorationNode.AddChild(decoration5);

          Path decoration6 = Path.createRectangle(clientControl.ScreenDim.Width - hOffset - clientControl.QuarterCanvasWidth - 32, 0, 32, clientControl.QuarterCanvasHeight);
          decoration6.Brush = new SolidBrush(Constants.ZONE_BAR_COLOR);
          decoration6.pen = null;
          _decorationNode.AddChild(decoration6);

          Path decoration7 = Path.createRectangle(hOffset + clientControl.QuarterCanvasWidth, clientControl.ScreenDim.Height - clientControl.QuarterCanvasHeight, 32, clientControl.QuarterCanvasHeight);
          decoration7.Brush = new SolidBrush(Constants.ZONE_BAR_COLOR);
          decoration7.pen = null;
          _decorationNode.AddChild(decoration7);

          Path decoration8 = Path.createRectangle(clientControl.ScreenDim.Width - hOffset - clientControl.QuarterCanvasWidth - 32, clientControl.ScreenDim.Height - clientControl.QuarterCanvasHeight, 32, clientControl.QuarterCanvasHeight);
          decoration8.Brush = new SolidBrush(Constants.ZONE_BAR_COLOR);
          decoration8.pen = null;
          _decorationNode.AddChild(decoration8);
          break;
      }
    }

    /// <summary>
    /// Adds 1 px lines in the bar colour, again only for the two known resolutions. Several are
    /// placed relative to _zeroMenu.Y, so the menu must already be positioned. In landscape, the
    /// bottom-row lines sit 3 px above the menu's top.
    /// </summary>
    private void UpdateDecorationLines()
    {
      int hOffset = (clientControl.ScreenDim.Width - (2 * clientControl.QuarterCanvasWidth + clientControl.ZoneHGap)) / 2;
      switch (clientControl.ScreenResolution)
      {
        case ValsaVioControl.ScreenResolutions.SR240x320:

          Path decoration1 = Path.createRectangle(clientControl.QuarterCanvasWidth, 0, 1, clientControl.QuarterCanvasHeight);
          decoration1.Brush = new SolidBrush(Constants.ZONE_BAR_COLOR);
          decoration1.pen = null;
          _decorationNode.AddChild(decoration1);

          Path decoration2 = Path.createRectangle(clientControl.ScreenDim.Width - clientControl.QuarterCanvasWidth - 1, 0, 1, clientControl.QuarterCanvasHeight);
          decoration2.Brush = new SolidBrush(Constants.ZONE_BAR_COLOR);
          decoration2.pen = null;
          _decorationNode.AddChild(decoration2);

          Path decoration3 = Path.createRectangle(clientControl.QuarterCanvasWidth, _zeroMenu.Y - clientControl.QuarterCanvasHeight, 1, clientControl.QuarterCanvasHeight);
          decoration3.Brush = new SolidBrush(Constants.ZONE_BAR_COLOR);
          decoration3.pen = null;
          _decorationNode.AddChild(decoration3);

          Path decoration4 = Path.createRectangle(0, _zeroMenu.Y - 1, clientControl.QuarterCanvasWidth + 1, 1);
          decoration4.Brush = new SolidBrush(Constants.ZONE_BAR_COLOR);
          decoration4.pen = null;
          _decorationNode.AddChild(decoration4);

          Path decoration5 = Path.createRectangle(clientControl.ScreenDim.Width - clientControl.QuarterCanvasWidth - 1, _zeroMenu.Y - clientControl.QuarterCanvasHeight, 1, clientControl.QuarterCanvasHeight);
          decoration5.Brush = new SolidBrush(Constants.ZONE_BAR_COLOR);
          decoration5.pen = null;
          _decorationNode.AddChild(decoration5);

          Path decoration6 = Path.createRectangle(clientControl.ScreenDim.Width - clientControl.QuarterCanvasWidth - 1, _zeroMenu.Y - 1, clientControl.QuarterCanvasWidth + 1, 1);
          decoration6.Brush = new SolidBrush(Constants.ZONE_BAR_COLOR);
          decoration6.pen = null;
          _decorationNode.AddChild(decoration6);
          break;

        case ValsaVioControl.ScreenResolutions.SR320x240:

          Path decoration7 = Path.createRectangle(hOffset, 0, 1, clientControl.QuarterCanvasHeight);
          decoration7.Brush = new SolidBrush(Constants.ZONE_BAR_COLOR);
          decoration7.pen = null;
          _decorationNode.AddChild(decoration7);

          Path decoration8 = Path.createRectangle(hOffset, clientControl.QuarterCanvasHeight, clientControl.QuarterCanvasWidth, 1);
          decoration8.Brush = new SolidBrush(Constants.ZONE_BAR_COLOR);
          decoration8.pen = null;
          _decorationNode.AddChild(decoration8);

          Path decoration9 = Path.createRectangle(clientControl.ScreenDim.Width - hOffset, 0, 1, clientControl.QuarterCanvasHeight);
          decoration9.Brush = new SolidBrush(Constants.ZONE_BAR_COLOR);
          decoration9.pen = null;
          _decorationNode.AddChild(decoration9);

          Path decoration10 = Path.createRectangle(clientControl.ScreenDim.Width - hOffset - clientControl.QuarterCanvasWidth, clientControl.QuarterCanvasHeight, clientControl.QuarterCanvasWidth, 1);
          decoration10.Brush = new SolidBrush(Constants.ZONE_BAR_COLOR);
          decoration10.pen = null;
          _decorationNode.AddChild(decoration10);

          Path decoration11 = Path.createRectangle(hOffset, _zeroMenu.Y - clientControl.QuarterCanvasHeight - 3, 1, clientControl.QuarterCanvasHeight + 1);
          decoration11.Brush = new SolidBrush(Constants.ZONE_BAR_COLOR);
          decoration11.pen = null;
          _decorationNode.AddChild(decoration11);

          Path decoration12 = Path.createRectangle(hOffset, _zeroMenu.Y - clientControl.QuarterCanvasHeight - 3, clientControl.QuarterCanvasWidth + 1, 1);
          decoration12.Brush = new SolidBrush(Constants.ZONE_BAR_COLOR);
          decoration12.pen = null;
          _decorationNode.AddChild(decoration12);

          Path decoration13 = Path.createRectangle(hOffset, _zeroMenu.Y - 3, clientControl.QuarterCanvasWidth + 1, 1);
          decoration13.Brush = new SolidBrush(Constants.ZONE_BAR_COLOR);
          decoration13.pen = null;
          _decorationNode.AddChild(decoration13);

          Path decoration14 = Path.createRectangle(clientControl.ScreenDim.Width - clientControl.QuarterCanvasWidth - hOffset, _zeroMenu.Y - clientControl.QuarterCanvasHeight - 3, clientControl.QuarterCanvasWidth, 1);
          decoration14.Brush = new SolidBrush(Constants.ZONE_BAR_COLOR);
          decoration14.pen = null;
          _decorationNode.AddChild(decoration14);

          Path decoration15 = Path.createRectangle(clientControl.ScreenDim.Width - hOffset, _zeroMenu.Y - clientControl.QuarterCanvasHeight - 3, 1, clientControl.QuarterCanvasHeight);
          decoration15.Brush = new SolidBrush(Constants.ZONE_BAR_COLOR);
          decoration15.pen = null;
          _decorationNode.AddChild(decoration15);

          Path decoration16 = Path.createRectangle(clientControl.ScreenDim.Width - clientControl.QuarterCanvasWidth - hOffset, _zeroMenu.Y - 3, clientControl.QuarterCanvasWidth + 1, 1);
          decoration16.Brush = new SolidBrush(Constants.ZONE_BAR_COLOR);
          decoration16.pen = null;
          _decorationNode.AddChild(decoration16);
          break;
      }
    }

    /// <summary>
    /// The else binds to the InTransition check, so nothing at all happens while dragging. During a
    /// transition the same handler, sender and args go to QueueEvent; otherwise a ZeroMenuView is
    /// pushed, but only when the active view is a ZoneView.
    /// </summary>
    internal void zeroMenu_MouseUp(object sender, PInputEventArgs e)
    {
      if (!_zonePanListener.Dragging)
        if (clientControl.InTransition)
          clientControl.QueueEvent(new PInputEventHandler(zeroMenu_MouseUp), sender, e);
        else
        {
          if (!(clientControl.ActiveView is ZoneView)) return;
          clientControl.PushView(new ZeroMenuView(clientControl));
        }
    }

    /// <summary>
    /// A locked zone drops the press before the drag or transition checks, so it is never queued.
    /// When it is allowed, the centre key pops the current ZoneView.
    /// </summary>
    internal void zButton_MouseUp(object sender, PInputEventArgs e)
    {
      if (clientControl.IsZoneLocked(ZoneNum)) return;
      if (!_zonePanListener.Dragging)
        if (clientControl.InTransition)
          clientControl.QueueEvent(new PInputEventHandler(zButton_MouseUp), sender, e);
        else
        {
          if (!(clientControl.ActiveView is ZoneView)) return;
          clientControl.PopView();
        }
    }

    /// <summary>
    /// Corner keys open the FullView for one quarter: button 1 for quartile 1, 3 for 2, 7 for 3 and
    /// 9 for 4. Before pushing the view, the key is recorded as active on the ZoneView.
    /// </summary>
    internal void button1_MouseUp(object sender, PInputEventArgs e)
    {
      if (!_zonePanListener.Dragging && _zoneView != null)
        if (clientControl.InTransition)
          clientControl.QueueEvent(new PInputEventHandler(button1_MouseUp), sender, e);
        else
        {
          if (!(clientControl.ActiveView is ZoneView)) return;
          _zoneView.SetActiveButtonNum(1);
          clientControl.PushView(new FullView(clientControl, ZoneView, clientControl.GetFullNode(ZoneNum, 1)));
        }
    }

    internal void button3_MouseUp(object sender, PInputEventArgs e)
    {
      if (!_zonePanListener.Dragging && _zoneView != null)
        if (clientControl.InTransition)
          clientControl.QueueEvent(new PInputEventHandler(button3_MouseUp), sender, e);
        else
        {
          if (!(clientControl.ActiveView is ZoneView)) return;
          _zoneView.SetActiveButtonNum(3);
          clientControl.PushView(new FullView(clientControl, ZoneView, clientControl.GetFullNode(ZoneNum, 2)));
        }
    }

    internal void button7_MouseUp(object sender, PInputEventArgs e)
    {
      if (!_zonePanListener.Dragging && _zoneView != null)
        if (clientControl.InTransition)
          clientControl.QueueEvent(new PInputEventHandler(button7_MouseUp), sender, e);
        else
        {
          if (!(clientControl.ActiveView is ZoneView)) return;
          _zoneView.SetActiveButtonNum(7);
          clientControl.PushView(new FullView(clientControl, ZoneView, clientControl.GetFullNode(ZoneNum, 3)));
        }
    }

    internal void button9_MouseUp(object sender, PInputEventArgs e)
    {
      if (!_zonePanListener.Dragging && _zoneView != null)
        if (clientControl.InTransition)
          clientControl.QueueEvent(new PInputEventHandler(button9_MouseUp), sender, e);
        else
        {
          if (!(clientControl.ActiveView is ZoneView)) return;
          _zoneView.SetActiveButtonNum(9);
          clientControl.PushView(new FullView(clientControl, ZoneView, clientControl.GetFullNode(ZoneNum, 4)));
        }
    }

    /// <summary>
    /// InTransition is set before GoUp starts, so any press that arrives during the move is queued
    /// rather than run. If GoEventArgs asks for a partial move (GoFullZone false), the active
    /// button is left unchanged.
    /// </summary>
    internal void button2_MouseUp(object sender, PInputEventArgs e)
    {
      if (!_zonePanListener.Dragging && _zoneView != null)
        if (clientControl.InTransition)
          clientControl.QueueEvent(new PInputEventHandler(button2_MouseUp), sender, e);
        else
        {
          if (!(clientControl.ActiveView is ZoneView)) return;
          _clientControl.InTransition = true;
          bool goFullZone = true;
          if (e is GoEventArgs) goFullZone = (e as GoEventArgs).GoFullZone;
          if (goFullZone)
            _zoneView.SetActiveButtonNum(2);
          _zoneView.GoUp(goFullZone, true);
        }
    }

    /// <summary>
    /// Same flow as button2_MouseUp, moving left through GoLeft.
    /// </summary>
    internal void button4_MouseUp(object sender, PInputEventArgs e)
    {
      if (!_zonePanListener.Dragging && _zoneView != null)
        if (clientControl.InTransition)
          clientControl.QueueEvent(new PInputEventHandler(button4_MouseUp), sender, e);
        else
        {
          if (!(clientControl.ActiveView is ZoneView)) return;
          _clientControl.InTransition = true;
          bool goFullZone = true;
          if (e is GoEventArgs) goFullZone = (e as GoEventArgs).GoFullZone;
          if (goFullZone)
            _zoneView.SetActiveButtonNum(4);
          _zoneView.GoLeft(goFullZone, true);
        }
    }

    /// <summary>
    /// Same flow as button2_MouseUp, moving right through GoRight.
    /// </summary>
    internal void button6_MouseUp(object sender, PInputEventArgs e)
    {
      if (!_zonePanListener.Dragging && _zoneView != null)
        if (clientControl.InTransition)
          clientControl.QueueEvent(new PInputEventHandler(button6_MouseUp), sender, e);
        else
        {
          if (!(clientControl.ActiveView is ZoneView)) return;
          _clientControl.InTransition = true;
          bool goFullZone = true;
          if (e is GoEventArgs) goFullZone = (e as GoEventArgs).GoFullZone;
          if (goFullZone)
            _zoneView.SetActiveButtonNum(6);
          _zoneView.GoRight(goFullZone, true);
        }
    }

    /// <summary>
    /// Same flow as button2_MouseUp, moving down through GoDown.
    /// </summary>
    internal void button8_MouseUp(object sender, PInputEventArgs e)
    {
      if (!_zonePanListener.Dragging && _zoneView != null)
        if (clientControl.InTransition)
          clientControl.QueueEvent(new PInputEventHandler(button8_MouseUp), sender, e);
        else
        {
          if (!(clientControl.ActiveView is ZoneView)) return;
          _clientControl.InTransition = true;
          bool goFullZone = true;
          if (e is GoEventArgs) goFullZone = (e as GoEventArgs).GoFullZone;
          if (goFullZone)
            _zoneView.SetActiveButtonNum(8);
          _zoneView.GoDown(goFullZone, true);
        }
    }

    // IFocusManager implementation

    public Drawable Focus
    {
      // Returns null while _activeButtonNum is -1 or outside 0 to 9.
      get
      {
        return GetButton(_activeButtonNum);
      }
      // Does not write _activeButtonNum itself; it hands the button's number to
      // ZoneView.SetActiveButtonNum. A null ZoneView, or a value that is not one of these ten
      // buttons, is ignored.
      set
      {
        if (_zoneView != null)
          if (value == _zeroMenu)
            _zoneView.SetActiveButtonNum(0);
          else if (value == _button1)
            _zoneView.SetActiveButtonNum(1);
          else if (value == _button2)
            _zoneView.SetActiveButtonNum(2);
          else if (value == _button3)
            _zoneView.SetActiveButtonNum(3);
          else if (value == _button4)
            _zoneView.SetActiveButtonNum(4);
          else if (value == _button6)
            _zoneView.SetActiveButtonNum(6);
          else if (value == _button7)
            _zoneView.SetActiveButtonNum(7);
          else if (value == _button8)
            _zoneView.SetActiveButtonNum(8);
          else if (value == _button9)
            _zoneView.SetActiveButtonNum(9);
          else if (value == _zButton)
            _zoneView.SetActiveButtonNum(5);
      }
    }

    /// <summary>
    /// The setter only stores the number; it does not call OnFocusGained or change any button's
    /// image.
    /// </summary>
    internal int ActiveButtonNum
    {
      get { return _activeButtonNum; }
      set { _activeButtonNum = value; }
    }
  }
}
