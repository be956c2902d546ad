/*
 * Gives a tile's script one host object for reaching its tile and storage node, URL encoding,
 * debug timing, widget and drawing factories, sound playback, phone and browser launching, and a
 * set of ready-made fonts. The tile and store are fixed at construction. Most widget factories
 * pass the store on, so the created widget resolves its text or image paths against it.
 * currentTime and elapsed share one timer field: elapsed has nothing to measure until currentTime
 * has run, and each later currentTime call replaces that timer. Each font property builds its font
 * on first read and returns that same instance afterwards.
 */
using System;
using System.Diagnostics;
using System.Drawing;


using ValsaVio.Runtime.Interop;
using ValsaVio.Client.Network.Manifest;
using ValsaVio.Client.Network;
using ValsaVio.Common.ScriptingRuntime.ObjectModel;
using ValsaVio.Client.WrappedTypes;
using ValsaVio.Measurement;

namespace ValsaVio.Client
{
  /// <summary>
  /// Exposes a hosting context for a given {@link Tile} object's scripted user interface.
  /// The host object provides access to widgets (buttons, canvases, etc) and other windows programming
  /// facilities like trigonometry, boxing, sockets and access to ValsaVio device hardware.
  /// </summary>
  [ScriptExport]
  public class TileHost
  {
    /// <summary>
    /// The tile this host serves. trace, the debug log lines, canvas creation, store path checks
    /// and the two launchers all go through it.
    /// </summary>
    private Tile _tile;
    /// <summary>
    /// Storage node handed to the text, image and button constructors and searched by playSound.
    /// </summary>
    private IStorageNode _store;
    /// <summary>
    /// Null until currentTime first runs, and replaced by a new timer on every currentTime call.
    /// </summary>
    private TickTimer _debugTimer;

    /// <summary>
    /// Internal, so scripts receive a host but cannot build one. Both references are kept as given,
    /// with no null check.
    /// </summary>
    internal TileHost(Tile tile, IStorageNode store)
    {
      _tile = tile;
      _store = store;
    }

    [ScriptExport]
    public string UrlEncode(string s)
    {
      // Encoding and decoding are both delegated to the network layer, so scripts get the same
      // rules the client uses.
      return Network.Network.UrlEncode(s);
    }

    [ScriptExport]
    public string UrlDecode(string s)
    {
      return Network.Network.UrlDecode(s);
    }

    [ScriptExport]
    public Tile tile
    {
      get { return _tile; }
    }

    [ScriptExport]
    public IStorageNode store
    {
      get { return _store; }
    }

    /// <summary>Utility method for debugging DHTML scripts</summary>
    [ScriptExport]
    public void trace(string message)
    {
      // Goes through the tile, so the message is handled by the tile's own tracing.
      tile.Trace(message);
    }

    /// <summary>Starts the called programs debug timer</summary>
    /// <param name="message">Text to log once called</param>
    /// <returns>The current time milliseconds</returns>
    [ScriptExport]
    public long currentTime(String message)
    {
      // The timer is created before the message check, so a call with a null or empty message
      // still restarts the interval that elapsed reports.
      _debugTimer = new TickTimer();

      DateTime now = DateTime.Now;
      // With a null or empty message nothing is logged; only the timer replacement and the return
      // value take effect.
      if (null != message && message != "")
      {
        // Only the milliseconds are zero-padded: 9 h 5 min 3 s 7 ms prints as 9:5:3.007.
        String timestamp =
         String.Format("{0}:{1}:{2}.{3:000}", now.Hour, now.Minute, now.Second, now.Millisecond);
        string log = String.Format("TILE[{0}]: {1} CURRENT: {2}", tile.Name, message, timestamp);
        Debug.WriteLine(log);
        // The same line is written to the debug output and to the application log.
        ValsaVio.Diagnostics.LOG.FORCE_INFO(log);
      }

      // The value returned is the current time as a total count of milliseconds since
      // DateTime.MinValue.
      TimeSpan t = new TimeSpan(now.Ticks);
      // Ticks are 100-nanosecond units, so TotalMilliseconds is Ticks / 10,000; for example
      // 10,000,000 ticks give 1000. The value comes from local time, not UTC, and the cast drops
      // any fraction.
      return (long)t.TotalMilliseconds;
    }


    /// <summary>Calculates elapsed millisecond time from first use of checkpoint</summary>
    /// <param name="message">Text to log once called</param>
    /// <returns>The elapsed time of the timer</returns>
    [ScriptExport]
    public long elapsed(String message)
    {
      // Returns 0 when currentTime was never called, which a script cannot tell apart from a zero
      // interval.
      if (null == _debugTimer)
      {
        System.Diagnostics.Debug.WriteLine("Can't measure elapsed time without calling 'CurrentTime' first");
        return 0;
      }

      if (null != message && message != "")
      {
        string label = String.Format("{0} ms", _debugTimer.ElapsedMS);
        string log = String.Format("TILE[{0}]: {1} ELAPSED: {2}", tile.Name, message, label);
        Debug.WriteLine(log);
        ValsaVio.Diagnostics.LOG.FORCE_INFO(log);
      }

      // Measured by the timer the last currentTime call created.
      return _debugTimer.ElapsedMS;
    }


    // ui methods

    /// <summary>Creates a new Canavas to which widgets (such as an Image or Button) can be added.
    /// Note that an application View will automatically create a default canvas for your tile.</summary>
    [ScriptExport]
    public Canvas createCanvas()
    {
      // Unlike the other widget factories, the canvas is bound to the tile, not the store.
      Canvas c = new Canvas(tile);
      return c;
    }

    [ScriptExport]
    public Group createGroup()
    {
      return new Group();
    }

    [ScriptExport]
    public Text createText()
    {
      // Passing a null label gives an empty text widget that is still bound to the store.
      return new Text(store, null);
    }

    [ScriptExport]
    public Text createText(string label)
    {
      return new Text(store, label);
    }

    [ScriptExport]
    public Image createImage()
    {
      return new Image(store, null);
    }

    /// <summary> Creates a new zenz image object. Normally, this function is called indirectly
    /// -- it first a referenece to an image node to your tile and then calls en.createImage with that argument.
    /// Example:
    /// <![CDATA[
    ///   <html>
    ///         <zenz:st name="picture" type="image" path="picture.gif" />
    ///   
    ///   <script>
    ///     function tileOpened(tile, en)
    ///     {
    ///       canvas = en.createCanvas();
    ///       
    ///       // Not: second parameter is your image node's name (its 'id' in DHTML parlance)
    ///       img = en.createImage(en.tile.store.picture);
    ///       canvas.addChild(img);
    ///     }
    ///   </script>
    ///   </html>
    /// ]]>
    /// </summary>
    /// <param name="storePath"></param>
    /// <returns></returns>
    [ScriptExport]
    public Image createImage(string storePath)
    {
      // A null path skips the store check and gives the same result as createImage().
      if (null != storePath)
      {
        if (false == tile.DebugCheckStorePath(store, storePath))
        {
          tile.TileWarnIf(true, String.Format("createButton() could not find storage node {0}", storePath));
          // If the tile's store check fails, this returns null, so script code must test the
          // result before adding it to a canvas.
          return null;
        }
      }

      return new Image(store, storePath);
    }

    [ScriptExport]
    public Button createButton(ButtonType type)
    {
      return new Button(store, type);
    }

    [ScriptExport]
    public Button createButton(ButtonType type, string imageStorePath, string text)
    {
      // Here a failed check only warns; the button is still built with that path.
      if (false == tile.DebugCheckStorePath(store, imageStorePath))
        tile.TileWarnIf(true, String.Format("createButton() could not find storage node {0}", imageStorePath));

      // This overload passes null for the disabled image, so no separate disabled image is set.
      return new Button(store, type, imageStorePath, null, text);
    }

    [ScriptExport]
    public Button createButton(ButtonType type, string imageStorePath, string disabledImageStorePath, string text)
    {
      if (false == tile.DebugCheckStorePath(store, imageStorePath))
        tile.TileWarnIf(true, String.Format("createButton() could not find storage node {0}", imageStorePath));

      // Each path is checked and warned about on its own; neither failure stops the button from
      // being created.
      if (false == tile.DebugCheckStorePath(store, disabledImageStorePath))
        tile.TileWarnIf(true, String.Format("createButton() could not find storage node {0}", disabledImageStorePath));

      return new Button(store, type, imageStorePath, disabledImageStorePath, text);
    }

    [ScriptExport]
    public ListBox createListBox()
    {
      return new ListBox();
    }

    [ScriptExport]
    public Path createRectangle(float x, float y, float width, float height)
    {
      // Static Path helpers build the shape. createPath() instead returns an empty path for the
      // script to fill.
      return Path.createRectangle(x, y, width, height);
    }

    [ScriptExport]
    public Path createEllipse(float x, float y, float width, float height)
    {
      return Path.createEllipse(x, y, width, height);
    }

    [ScriptExport]
    public Path createPath()
    {
      Path p = new Path();
      return p;
    }

    [ScriptExport]
    public Path createPath(ScriptArray pts)
    {
      Path p = new Path();
      // Points are taken straight from the script array.
      p.addPoints(pts);
      return p;
    }

    [ScriptExport]
    public WrappedTypes.Brush createBrush(int red, int green, int blue)
    {
      // Channel values are passed through unchanged; any range handling is up to the wrapped type.
      return new WrappedTypes.Brush(red, green, blue);
    }

    [ScriptExport]
    public WrappedTypes.Color createColor(int red, int green, int blue)
    {
      return new WrappedTypes.Color(red, green, blue);
    }

    [ScriptExport]
    public WrappedTypes.Pen createPen(int red, int green, int blue)
    {
      return new WrappedTypes.Pen(red, green, blue);
    }

    [ScriptExport]
    public SyncTree getSyncTreeById(string id)
    {
      // The lookup by id is left to the tile.
      return tile.GetSyncTreeById(id);
    }

    //--------------------
    // Global Services
    //--------------------
    //  - Audio services

    [ScriptExport]
    public void playSound(string path)
    {
      // path identifies node in my 'storage'
      IStorageNode n = _store.getNode(path);
      // Whatever node getNode returns for the path goes straight to the player; this method does
      // not check whether it was found.
      ClientUtil.PlaySound(n);
    }

    [ScriptExport]
    public void dialPhone(string number)
    {
      // Uses the same launcher call as launchBrowser, with the same first two arguments; only the
      // action type differs.
      tile.genericLauncher("", "full", number, AdServer.ActionTypes.PHONE);
    }

    [ScriptExport]
    public void launchBrowser(string url)
    {
      tile.genericLauncher("", "full", url, AdServer.ActionTypes.BROWSER);
    }

    /// <summary>
    /// Face name and height shared by all ten cached fonts. The small variants use this height
    /// minus 2.
    /// </summary>
    private const string SEGOE_CONDENSED = "Segoe Condensed";
    private const float SEGOE_CONDENSED_HEIGHT = (float)10;

    /// <summary>
    /// Built on the first read of boldFont and reused on every later read from this host.
    /// </summary>
    private ValsaVio.Client.WrappedTypes.Font _boldFont = null;
    [ScriptExport()]
    public ValsaVio.Client.WrappedTypes.Font boldFont
    {
      get
      {
        // The same lazy pattern is repeated for each style: build on first read, then return the
        // stored instance.
        if (null == _boldFont)
          _boldFont = new ValsaVio.Client.WrappedTypes.Font(
            SEGOE_CONDENSED,
            SEGOE_CONDENSED_HEIGHT,
            FontStyle.Bold);

        return _boldFont;
      }
    }

    private ValsaVio.Client.WrappedTypes.Font _italicFont = null;
    [ScriptExport()]
    public ValsaVio.Client.WrappedTypes.Font italicFont
    {
      get
      {
        if (null == _italicFont)
          _italicFont = new ValsaVio.Client.WrappedTypes.Font(
            SEGOE_CONDENSED,
            SEGOE_CONDENSED_HEIGHT,
            FontStyle.Italic);

        return _italicFont;
      }
    }

    private ValsaVio.Client.WrappedTypes.Font _regularFont = null;
    [ScriptExport()]
    public ValsaVio.Client.WrappedTypes.Font regularFont
    {
      get
      {
        if (null == _regularFont)
          _regularFont = new ValsaVio.Client.WrappedTypes.Font(
            SEGOE_CONDENSED,
            SEGOE_CONDENSED_HEIGHT,
            FontStyle.Regular);

        return _regularFont;
      }
    }

    private ValsaVio.Client.WrappedTypes.Font _strikeoutFont = null;
    [ScriptExport()]
    public ValsaVio.Client.WrappedTypes.Font strikeoutFont
    {
      get
      {
        if (null == _strikeoutFont)
          _strikeoutFont = new ValsaVio.Client.WrappedTypes.Font(
            SEGOE_CONDENSED,
            SEGOE_CONDENSED_HEIGHT,
            FontStyle.Strikeout);

        return _strikeoutFont;
      }
    }

    private ValsaVio.Client.WrappedTypes.Font _underlineFont = null;
    [ScriptExport()]
    public ValsaVio.Client.WrappedTypes.Font underlineFont
    {
      get
      {
        if (null == _underlineFont)
          _underlineFont = new ValsaVio.Client.WrappedTypes.Font(
            SEGOE_CONDENSED,
            SEGOE_CONDENSED_HEIGHT,
            FontStyle.Underline);

        return _underlineFont;
      }
    }

    private ValsaVio.Client.WrappedTypes.Font _smallBoldFont = null;
    [ScriptExport()]
    public ValsaVio.Client.WrappedTypes.Font smallBoldFont
    {
      get
      {
        // Small fonts use 10 - 2 = 8 as their height.
        if (null == _smallBoldFont)
          _smallBoldFont = new ValsaVio.Client.WrappedTypes.Font(
            SEGOE_CONDENSED,
            (float)SEGOE_CONDENSED_HEIGHT - (float)2,
            FontStyle.Bold);

        return _smallBoldFont;
      }
    }

    private ValsaVio.Client.WrappedTypes.Font _smallItalicFont = null;
    [ScriptExport()]
    public ValsaVio.Client.WrappedTypes.Font smallItalicFont
    {
      get
      {
        if (null == _smallItalicFont)
          _smallItalicFont = new ValsaVio.Client.WrappedTypes.Font(
            SEGOE_CONDENSED,
            (float)SEGOE_CONDENSED_HEIGHT - (float)2,
            FontStyle.Italic);

        return _smallItalicFont;
      }
    }

    private ValsaVio.Client.WrappedTypes.Font _smallRegularFont = null;
    [ScriptExport()]
    public ValsaVio.Client.WrappedTypes.Font smallRegularFont
    {
      get
      {
        if (null == _smallRegularFont)
          _smallRegularFont = new ValsaVio.Client.WrappedTypes.Font(
          SEGOE_CONDENSED,
            (float)SEGOE_CONDENSED_HEIGHT - (float)2,
            FontStyle.Regular);

        return _smallRegularFont;
      }

    }

    private ValsaVio.Client.WrappedTypes.Font _smallStrikeoutFont = null;
    [ScriptExport()]
    public ValsaVio.Client.WrappedTypes.Font smallStrikeoutFont
    {
      get
      {
        if (null == _smallStrikeoutFont)
          _smallStrikeoutFont = new ValsaVio.Client.WrappedTypes.Font(
            SEGOE_CONDENSED,
            (float)SEGOE_CONDENSED_HEIGHT - (float)2,
            FontStyle.Strikeout);

        return _smallStrikeoutFont;
      }
    }

    private ValsaVio.Client.WrappedTypes.Font _smallUnderlineFont = null;
    [ScriptExport()]
    public ValsaVio.Client.WrappedTypes.Font smallUnderlineFont
    {
      get
      {
        if (null == _smallUnderlineFont)
          _smallUnderlineFont = new ValsaVio.Client.WrappedTypes.Font(
            SEGOE_CONDENSED,
            (float)SEGOE_CONDENSED_HEIGHT - (float)2,
            FontStyle.Underline);

        return _smallUnderlineFont;
      }
    }

    /// <summary>
    /// Plain coordinate pair exported so scripts can create points; both fields are public and
    /// writable.
    /// </summary>
    [ScriptExport()]
    public class Point
    {
        [ScriptExport()]
        public float x;
        [ScriptExport()]
        public float y;

        [ScriptExport()]
        public Point(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }
  }
}
