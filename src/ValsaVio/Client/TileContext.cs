/*
 * Hosts the object that tile scripts call. It holds the tile, given through SetTile, and a storage
 * node, and exposes integer constants with matching enums. It builds canvases, text, images,
 * buttons, paths, brushes and sync sets. Factory methods that take store paths look the path up in
 * the current store and trace a warning through the tile when it is missing. Launch requests go
 * through genericLauncher, which normalizes its arguments, records a metric and then either shows
 * a confirmation dialog or requests a tile download; the chosen action stays in fields so the
 * dialog handlers, called later, act on it. Sync sets live in one list backed by the tile's
 * "syncSets" storage node, and fonts are cached in static fields.
 */
using System;

using ValsaVio.Client.WrappedTypes;
using ValsaVio.Diagnostics;

using System.IO;

using ValsaVio.Runtime.Interop;
using ValsaVio.Common.ScriptingRuntime.ObjectModel;
using CLUtil = ValsaVio.Client.ClientUtil;

namespace ValsaVio.Client
{
	[ScriptHost]
	public class TileContext
	{
		public TileContext()
		{
			// Only the sync-set list is built here; the tile arrives later through SetTile and
			// must be set before any member that uses it is called.
			_syncSets = new System.Collections.ArrayList();
		}

		#region script constants

		/// <summary>
		/// Each group of int constants gives, as plain numbers, the ordinal values of the matching
		/// enum at the end of the class, so a script may pass either form; for example
		/// TILETYPE_FULL is 1, the position of full in TileType.
		/// </summary>
		public const int TILETYPE_SPLIT = 0, TILETYPE_FULL = 1, TILETYPE_SUBLEASED = 2;

		public const int CANVASTYPE_THUMB = 0, CANVASTYPE_QUARTER = 1, CANVASTYPE_FULL = 2, CANVASTYPE_DETAIL = 3, CANVASTYPE_DIALOG = 4;
		/// <summary>
		/// This value continues the canvas numbers past the last CanvasType member (dialog = 4) and
		/// is internal, so it has no enum counterpart.
		/// </summary>
		internal const int CANVASTYPE_INTERNAL = 5;

		public const int BUTTONTYPE_SIMPLE = 0, BUTTONTYPE_CHECK = 1, BUTTONTYPE_RADIO = 2, BUTTONTYPE_COMMAND = 3,
			BUTTONTYPE_RATING_STAR = 4, BUTTONTYPE_RATING_INAPPROPRIATE = 5;

		public const int CONTENTALIGNMENT_IMAGE_LEFT = 0, CONTENTALIGNMENT_IMAGE_RIGHT = 1,
			CONTENTALIGNMENT_IMAGE_UNDER_TEXT_LEFT = 2, CONTENTALIGNMENT_IMAGE_UNDER_TEXT_CENTER = 3;

		public const int TEXTALIGNMENT_LEFT = 0, TEXTALIGNMENT_CENTER = 1, TEXTALIGNMENT_RIGHT = 2;

		/// <summary>
		/// Input modes start at 1, matching InputMode, which sets t9 = 1 explicitly; 0 is not a
		/// defined mode.
		/// </summary>
		public const int INPUTMODE_T9 = 1, INPUTMODE_NUMBER = 2, INPUTMODE_TEXT = 3;

		public const int LAYOUT_MANUAL = 0, LAYOUT_VERTICAL = 1, LAYOUT_HORIZONTAL = 2, LAYOUT_FLOW = 3;

		public const int LAYOUTPROP_MARGIN_LEFT = 0, LAYOUTPROP_MARGIN_RIGHT = 1, LAYOUTPROP_MARGIN_TOP = 2, LAYOUTPROP_MARGIN_BOTTOM = 3, 
			LAYOUTPROP_PADDING_HORIZONTAL = 4, LAYOUTPROP_PADDING_VERTICAL = 5, LAYOUTPROP_VERTICAL_ALIGN = 6, LAYOUTPROP_HORIZONTAL_ALIGN = 7;
		
		public const int BOUNDSMODE_AUTO = 0, BOUNDSMODE_AUTO_WIDTH = 1, BOUNDSMODE_AUTO_HEIGHT = 2, BOUNDSMODE_MANUAL = 3;

		public const int SCALEMODE_STRETCH = 0, SCALEMODE_CROP = 1;


		#endregion

		#region misc

		private Tile _tile;
		private IStorageNode _store;

		/// <summary>
		/// These fields hold the last launch request. genericLauncher writes them, and
		/// LaunchBrowserDialogHandler and launchTileDownload read them once the user responds or
		/// the download starts. A newer request replaces them.
		/// </summary>
		private string _launchActionType;
		private string _launchActionParameter;
		private string _launchActionAdId;
		private string _launchActionArea;
		/// <summary>
		/// Set only through set_clickTrackingUrl and sent URL-encoded with each http or tile
		/// metric; it stays null until that is called and is kept across launches.
		/// </summary>
		private string _launchClickTrackingUrl;

		/// <summary>
		/// Carries the number from dialPhone to DialPhoneDialogHandler, which runs only after the
		/// user confirms.
		/// </summary>
		private string _dialNumber;

		/// <summary>
		/// SyncSet objects in insertion order; getSyncSetById scans it from the start and returns
		/// the first match.
		/// </summary>
		private System.Collections.ArrayList _syncSets;

		private string _watchUrl;

		#endregion

		#region point

		/// <summary>
		/// Script-side coordinate pair; createPath reads these out of a script array and converts
		/// each one into the wrapped Point type.
		/// </summary>
		[ScriptExport]
		public class Point
		{
			[ScriptExport]
			public float x;
			[ScriptExport]
			public float y;

			[ScriptExport]
			public Point ( float x, float y )
			{
				this.x = x;
				this.y = y;
			}
		}

		#endregion

		#region properties

		[ReadOnly]
		[ScriptExport]
		public Tile tile
		{
			get
			{
				return _tile;
			}
		}

		/// <summary>
		/// The text, image and button factories, playSound and DebugCheckStorePath all use this
		/// node. A script may replace it at any time; objects created afterwards use the new node.
		/// </summary>
		[ScriptExport]
		public IStorageNode store
		{
			get
			{
				return _store;
			}
			set
			{
				_store = value;
			}
		}
		#endregion

		#region methods

		/// <summary>
		/// These three forward straight to the tile, so SetTile must have run first.
		/// </summary>
		[ScriptExport]
		public void trace( string message )
		{
			_tile.Trace( message );
		}
		[ScriptExport]
		public void currentTime( string message )
		{
			_tile.CurrentTime( message );
		}
		[ScriptExport]
		public void elapsed( string message )
		{
			_tile.Elapsed( message );
		}

		[ScriptExport]
		public Canvas createCanvas()
		{
			return new Canvas(tile);
		}
		[ScriptExport]
		public Group createGroup()
		{
			return new Group();
		}
		[ScriptExport]
		public Text createText()
		{
            return new Text(store, (string)null);
		}
		[ScriptExport]
		public Text createText(string label)
		{
            return new Text(store, label);
		}
		[ScriptExport]
		public Image createImage()
		{
            return new Image(store, (string)null);
		}
		[ScriptExport]
		public Image createImage( [Nullable] string storePath)
		{
			// A null path skips the lookup and gives an image with no source. A non-null path that
			// FindKey cannot resolve traces a warning and returns null to the script instead of an
			// image.
			if (storePath != null && !DebugCheckStorePath(store, storePath))
			{
				TileWarnIf(true, string.Format("createButton() could not find storage node {0}", storePath));
				return null;
			}

			return new Image(store, storePath);
		}
		[ScriptExport]
		public Button createButton(int type)
		{
			return new Button(store, type);
		}

		[ScriptExport]
		public Button createButton(int type, string imageStorePath, string text)
		{
			// A missing image path only traces a warning; the button is still built with that path
			// and with no disabled image.
			if (!DebugCheckStorePath(store, imageStorePath))
				TileWarnIf(true, string.Format("createButton() could not find storage node {0}", imageStorePath));
			return new Button(store, type, imageStorePath, null, text);
		}
		[ScriptExport]
		public Button createButton( int type, string imageStorePath, string disabledImageStorePath, string text )
		{
			if (!DebugCheckStorePath(store, imageStorePath))
				TileWarnIf(true, string.Format("createButton() could not find storage node {0}", imageStorePath));

			// Each path is checked on its own, so two missing paths give two traces.
			if (!DebugCheckStorePath(store, disabledImageStorePath))
				TileWarnIf(true, string.Format("createButton() could not find storage node {0}", disabledImageStorePath));

			return new Button(store, type, imageStorePath, disabledImageStorePath, text);
		}
		[ScriptExport]
		public ListBox createListBox()
		{
			return new ListBox();
		}
		[ScriptExport]
		public Path createRectangle( float x, float y, float width, float height )
		{
			return Path.createRectangle(x, y, width, height);
		}
		[ScriptExport]
		public Path createEllipse( float x, float y, float width, float height )
		{
			return Path.createEllipse(x, y, width, height);
		}
		[ScriptExport]
		public Path createPath( ScriptArray pts )
		{
            Path path = new Path();
            // The array is walked as a ScriptObject by property key, and any value that is not a
            // Point is skipped without a warning; for example [Point(0,0), 5, Point(3,4)] gives a
            // path of two points in key order.
            foreach (object key in (ScriptObject)pts)
			{
				Point pt = ((ScriptObject)pts).getProperty(key.ToString()).getValue() as Point;
                if (pt != null)
                    path.addPoint(new ValsaVio.Client.WrappedTypes.Point(pt));
			}

			return path;
		}
		[ScriptExport]
		public Brush createBrush( int red, int green, int blue )
		{
			return new Brush(red, green, blue);
		}
		[ScriptExport]
		public Color createColor(int red, int green, int blue)
		{
			return new Color(red, green, blue);
		}
		[ScriptExport]
		public ValsaVio.Client.WrappedTypes.Pen createPen(int red, int green, int blue)
		{
			return new ValsaVio.Client.WrappedTypes.Pen(red, green, blue);
		}

		[ScriptExport]
		public SyncSet createSyncSet(string id)
		{
            // Asking again for an existing id returns that same object, so each id has at most one
            // set created this way.
            SyncSet ss = getSyncSetById(id);
            if (ss != null)
                return ss;

            // Every set shares the tile's "syncSets" node in its tilespace, and the cast requires
            // the tile to be a Package, otherwise an InvalidCastException is thrown.
            IStorageNode n = ClientStore.OpenTilespace(tile.Id).createNode("syncSets");
            ss = new ValsaVio.Client.Network.SyncSetImpl((Package)tile, id, n);
            _syncSets.Add(ss);
            return ss;
		}

		[ScriptExport]
		public SyncSet getSyncSetById(string id)
		{
            // The string comparison is ordinal and case-sensitive; null is returned when no set
            // has that id.
            foreach (SyncSet ss in _syncSets)
                if (ss.id == id)
                    return ss;
            return null;
		}

		/// <summary>
		/// This setter is not script-exported. genericLauncher uses the value only in its log line
		/// and its metrics.
		/// </summary>
		public void set_clickTrackingUrl(string s)
		{
			_launchClickTrackingUrl = s;
		}

		public string watchUrl
		{
			get
			{
				return _watchUrl;
			}
			set
			{
				_watchUrl = value;
			}
		}


		//////////////////////////////////////////////////
		///
		///BANDWIDTH ALERT!!!!!!   	FOR VERSION 1 , FONTS ARE HERE!! 
		///
		///////////////////////////////////////////////////
		[ReadOnly]
		[ScriptExport]
		public Font boldFont
		{
			//-----------------------------------------------------------------
			// PURPOSE: Font accessor
			//-----------------------------------------------------------------
			get
			{
				// Created on first read and kept in a static field, so every TileContext shares
				// one 10-point bold Font; the other style getters follow the same pattern.
				if ( _boldFont == null )
				{
					// BUG: Fonts will be set here, scripts should not
					// be allowed to affect global (and shared) application state
					_boldFont = new Font( "Segoe Condensed", 10, System.Drawing.FontStyle.Bold);
				}

				return _boldFont;
			}
		}

		[ReadOnly]
		[ScriptExport]
		public Font italicFont
		{
			//-----------------------------------------------------------------
			// PURPOSE: Font accessor
			//-----------------------------------------------------------------
			get
			{
				if ( _italicFont == null )
				{
					// BUG: Fonts will be set here, scripts should not
					// be allowed to affect global (and shared) application state
					_italicFont = new Font( "Segoe Condensed", 10, System.Drawing.FontStyle.Italic);
				}

				return _italicFont;
			}
		}

		[ReadOnly]
		[ScriptExport]
		public Font regularFont
		{
			//-----------------------------------------------------------------
			// PURPOSE: Font accessor
			//-----------------------------------------------------------------
			get
			{
				if ( _regularFont == null )
				{
					// BUG: Fonts will be set here, scripts should not
					// be allowed to affect global (and shared) application state
					_regularFont = new Font( "Segoe Condensed", 10, System.Drawing.FontStyle.Regular);
				}

				return _regularFont;
			}
		}

		[ReadOnly]
		[ScriptExport]
		public Font strikeoutFont
		{
			//-----------------------------------------------------------------
			// PURPOSE: Font accessor
			//-----------------------------------------------------------------
			get
			{
				if ( _strikeoutFont == null )
				{
					// BUG: Fonts will be set here, scripts should not
					// be allowed to affect global (and shared) application state
					_strikeoutFont = new Font( "Segoe Condensed", 10, System.Drawing.FontStyle.Strikeout);
				}

				return _strikeoutFont;
			}
		}
		
		[ReadOnly]
		[ScriptExport]
		public Font underlineFont
		{
			//-----------------------------------------------------------------
			// PURPOSE: Font accessor
			//-----------------------------------------------------------------
			get
			{
				if ( _underlineFont == null )
				{
					// BUG: Fonts will be set here, scripts should not
					// be allowed to affect global (and shared) application state
					_underlineFont = new Font( "Segoe Condensed", 10, System.Drawing.FontStyle.Underline);
				}

				return _underlineFont;
			}
		}

		[ReadOnly]
		[ScriptExport]
		public Font smallBoldFont
		{
			//-----------------------------------------------------------------
			// PURPOSE: Font accessor
			//-----------------------------------------------------------------
			get
			{
				// The small variants follow the same scheme at size 8 instead of 10.
				if ( _smallBoldFont == null )
				{
					// BUG: Fonts will be set here, scripts should not
					// be allowed to affect global (and shared) application state
					_smallBoldFont = new Font( "Segoe Condensed", 8, System.Drawing.FontStyle.Bold);
				}

				return _smallBoldFont;
			}
		}

		[ReadOnly]
		[ScriptExport]
		public Font smallItalicFont
		{
			//-----------------------------------------------------------------
			// PURPOSE: Font accessor
			//-----------------------------------------------------------------
			get
			{
				if ( _smallItalicFont == null )
				{
					// BUG: Fonts will be set here, scripts should not
					// be allowed to affect global (and shared) application state
					_smallItalicFont = new Font( "Segoe Condensed", 8, System.Drawing.FontStyle.Italic);
				}

				return _smallItalicFont;
			}
		}

		[ReadOnly]
		[ScriptExport]
		public Font smallRegularFont
		{
			//-----------------------------------------------------------------
			// PURPOSE: Font accessor
			//-----------------------------------------------------------------
			get
			{
				if ( _smallRegularFont == null )
				{
					// BUG: Fonts will be set here, scripts should not
					// be allowed to affect global (and shared) application state
					_smallRegularFont = new Font( "Segoe Condensed", 8, System.Drawing.FontStyle.Regular);
				}

				return _smallRegularFont;
			}
		}

		[ReadOnly]
		[ScriptExport]
		public Font smallStrikeoutFont
		{
			//-----------------------------------------------------------------
			// PURPOSE: Font accessor
			//-----------------------------------------------------------------
			get
			{
				if ( _smallStrikeoutFont == null )
				{
					// BUG: Fonts will be set here, scripts should not
					// be allowed to affect global (and shared) application state
					_smallStrikeoutFont = new Font( "Segoe Condensed", 8, System.Drawing.FontStyle.Strikeout);
				}

				return _smallStrikeoutFont;
			}
		}
		
		[ReadOnly]
		[ScriptExport]
		public Font smallUnderlineFont
		{
			//-----------------------------------------------------------------
			// PURPOSE: Font accessor
			//-----------------------------------------------------------------
			get
			{
				if ( _smallUnderlineFont == null )
				{
					// BUG: Fonts will be set here, scripts should not
					// be allowed to affect global (and shared) application state
					_smallUnderlineFont = new Font( "Segoe Condensed", 8, System.Drawing.FontStyle.Underline);
				}

				return _smallUnderlineFont;
			}
		}

		#endregion

		#region WM Functionality

		[ScriptExport]
		public void playSound(string path)
		{
			// The path is resolved in the current store at call time, so _store must be set first.
			CLUtil.PlaySound(_store.getNode(path));
		}

		[ScriptExport]
		public void dialPhone(string number)
		{
			// Saved before the dialog opens because the dial happens later, in
			// DialPhoneDialogHandler; a second dialPhone before confirming overwrites it.
			_dialNumber = number;
			Canvas dialogContent = CreatePhoneHandoffCanvas(number);
			ValsaVio.Client.WrappedTypes.PropertyTable layout = new ValsaVio.Client.WrappedTypes.PropertyTable();
			layout["horizontal-align"] = "center";
			// The same centered layout under TILETYPE_FULL is used by showLaunchBrowserDialog.
			dialogContent.setLayout(TILETYPE_FULL, layout);
			tile.showDialog(dialogContent, "Call", new ClientEventHandler(DialPhoneDialogHandler));
		}

		[ScriptExport]
		public void launchBrowser(string url)
		{
			// Scripted launches pass an empty ad id and the area "full", so the ad id is recorded
			// as UNKNOWN.
			genericLauncher("", "full", url, "http");
		}
		internal void genericLauncher(string adId, string area, string url, string actionType)
		{
			// Empty or null ad ids and areas become "UNKNOWN". A null url or action type throws
			// ArgumentNullException before any field is written.
			if (adId == null || adId.Length <= 0)
			{
				adId = "UNKNOWN";
			}

			if (area == null || area.Length <= 0)
			{
				area = "UNKNOWN";
			}

			if (url == null)
			{
				throw new System.ArgumentNullException("url");
			}

			if (actionType == null)
			{
				throw new System.ArgumentNullException("actionType");
			}

			// Lowering here makes the type match regardless of case: "HTTP" and "Http" both become
			// "http".
			actionType = actionType.ToLower();

			// An empty url is replaced by a fixed default address and forces the action to http
			// whatever type was given; for example ("", "", "", "tile") becomes an http launch
			// with ad id and area UNKNOWN.
			if (url.Length <= 0)
			{
				url = "http://www.portal.example";
				actionType = "http";
			}

			// Unknown types are logged and dropped before the launch fields are written, so the
			// previous request's values stay in place.
			if (actionType != "http" && actionType != "mailto" && actionType != "phone" && actionType != "tile")
			{
				LOG.INFO( "genericLauncher called with an invalid ActionType: " + actionType );
				return;
			}

			// The request is stored in fields because the dialog handler and the download run
			// later and read these fields, not arguments.
			_launchActionType = actionType;
			_launchActionAdId = adId;
			_launchActionArea = area;
			_launchActionParameter = url;
			LOG.INFO( string.Format( "[TileContext] genericLauncher called with: [ area : action type : action parameter : action tracking url ]: [ {0} : {1} : {2} : {3} ]",
				_launchActionArea, _launchActionType, _launchActionParameter, _launchClickTrackingUrl ) );

			// Both http and tile record a metric with the parameter and tracking url URL-encoded.
			// http then waits for the user in a dialog, while tile starts the download at once.
			if (_launchActionType == "http")
			{
				// Measure it
				ValsaVio.Measurement.Metrics.CreateGenericAction(_tile.id, _tile.Instance,
									_launchActionAdId,
									_launchActionArea,
									_launchActionType,
									ValsaVio.Client.Network.Network.UrlEncode(_launchActionParameter),
									ValsaVio.Client.Network.Network.UrlEncode(_launchClickTrackingUrl));

				showLaunchBrowserDialog();
			}
			else if (_launchActionType == "tile")
			{
				// Tile parameters are upper-cased before they are measured and passed to
				// SendTileToMyInbox, so "abc" is sent as "ABC".
				_launchActionParameter = _launchActionParameter.ToUpper();
				// Measure it..
				ValsaVio.Measurement.Metrics.CreateGenericAction(_tile.id, _tile.Instance,
									_launchActionAdId,
									_launchActionArea,
									_launchActionType,
									ValsaVio.Client.Network.Network.UrlEncode(_launchActionParameter),
									ValsaVio.Client.Network.Network.UrlEncode(_launchClickTrackingUrl));
				launchTileDownload();
				return;
			}
			else if (_launchActionType == "phone")
			{
				return;
			}
			else if (_launchActionType == "mailto")
			{
			}
			else
			{
				return;
			}
		}
		private void launchEmailClient()
		{
		}
		private void launchPhoneDialer()
		{
		}
		private void launchTileDownload()
		{
			// Any exception from the request is caught and logged as a warning, so a failed
			// download never reaches the calling script.
			try
			{
				tile.ValsaVio.SendTileToMyInbox(_launchActionParameter);
			}
			catch (Exception ex)
			{
				ValsaVio.Diagnostics.LOG.WARN( ex, "[TileContext] Failed to launchTileDownload for tile: " + _launchActionParameter );
			}
			return;
		}
		internal void showLaunchBrowserDialog()
		{
			// The dialog text and the confirm handler both read _launchActionParameter, so
			// genericLauncher must store the url before this runs.
			Canvas dialogContent = CreateBrowserHandoffCanvas(_launchActionParameter);
			ValsaVio.Client.WrappedTypes.PropertyTable layout = new ValsaVio.Client.WrappedTypes.PropertyTable();
			layout["horizontal-align"] = "center";
			dialogContent.setLayout(TILETYPE_FULL, layout);
			tile.showDialog(dialogContent, "Go to site", new ClientEventHandler(LaunchBrowserDialogHandler));
			return;
		}

		#endregion

		#region internal methods

		internal void SetTile( Tile tile )
		{
			// Tracing, canvas creation, dialogs, sync sets and launches all dereference this tile.
			_tile = tile;
		}

		public virtual void ZZReserved_InitializeTileScript()
		{
		}

		private bool DebugCheckStorePath( IStorageNode store, string path )
		{
			// Requires store to be a StorageNode: it is cast to that class and asked whether
			// FindKey resolves the path, and a null store or one of another type raises
			// NullReferenceException instead of returning false.
			return (store as StorageNode).FindKey(path) != null;
		}

		internal void TileWarnIf( bool condition, string message )
		{
			// Traces only when the condition holds; callers here do their own check and pass true.
			if (condition)
				_tile.Trace(message);
		}

		private Canvas CreateBrowserHandoffCanvas( string url )
		{
			Canvas C = new Canvas(tile, "LaunchBrowser.Confirm");

			string destination = string.Empty;
			try
			{
				Uri uri = new Uri(url);
				if (uri.Host != null && !uri.Host.Equals(""))
					destination = string.Format(" to go to {0}", uri.Host);
			}
			catch (ArgumentNullException)
			{
			}
			catch (UriFormatException)
			{
			}

			// White, centered text 200 units wide is the only child of the confirmation canvas;
			// the phone canvas below is built the same way.
			Text T = new Text("You are leaving the Welreto experience" + destination);
			T.textColor = new ValsaVio.Client.WrappedTypes.Color( 255, 255, 255 );
			T.textAlignment = TileContext.TEXTALIGNMENT_CENTER;
			T.width = 200f;
			C.AppendChildImpl(T);

			return C;
		}
		private void LaunchBrowserDialogHandler( ClientEventArgs args )
		{
			// Pops the dialog's view before handing off, then opens the url that the last
			// genericLauncher call stored.
			tile.ValsaVio.PopView();
			CLUtil.LaunchBrowser( _launchActionParameter );
		}

		private Canvas CreatePhoneHandoffCanvas( string number )
		{
			Canvas C = new Canvas(tile, "DialPhone.Confirm");

			Text T = new Text("Call " + number + "?");
			T.textColor = new ValsaVio.Client.WrappedTypes.Color( 255, 255, 255 );
			T.textAlignment = TileContext.TEXTALIGNMENT_CENTER;
			T.width = 200f;
			C.AppendChildImpl(T);

			return C;
		}
		private void DialPhoneDialogHandler( ClientEventArgs args )
		{
			// Pops the dialog's view, then dials the number stored by the most recent dialPhone.
			tile.ValsaVio.PopView();
			CLUtil.DialPhone( _dialNumber );
		}

		internal void LoadSyncSets()
		{
            // Reads each child of the tile's "syncSets" node back as a SyncSetImpl and appends it.
            // Ids are not compared with sets already in the list, so getSyncSetById returns
            // whichever copy was added first.
            IStorageNode storeNode = ClientStore.OpenTilespace(tile.Id).createNode("syncSets");
			string[] keys = storeNode.childrenKeys;
			foreach( string childName in keys )
			{
				IStorageNode childnode = storeNode.createNode(childName);
				_syncSets.Add(new ValsaVio.Client.Network.SyncSetImpl((Package)tile, childnode));
			}
		}

		public SyncSet[] syncSets
		{
			// Builds a new array on each read, so changing the array leaves the context's list
			// untouched.
			get { return (SyncSet[])_syncSets.ToArray(typeof(SyncSet)); }
		}

		#endregion

		#region script constants

		/// <summary>
		/// Member order yields the same numbers as the int constants at the top; reordering either
		/// set makes the two disagree.
		/// </summary>
		[ScriptExport]
		public enum TileType { split, full, subleased };

		[ScriptExport]
		public enum CanvasType { thumb, quarter, full, detail, dialog };

		[ScriptExport]
		public enum ButtonType { simple, check, radio, command, ratingStar, ratingInappropriate };

		[ScriptExport]
		public enum ContentAlignment { imageLeft, imageRight, imageUnderTextLeft, imageUnderTextCenter };

		[ScriptExport]
		public enum TextAlignment { left, center, right };

		[ScriptExport]
		public enum InputMode { t9 = 1, number = 2, text = 3 };

		[ScriptExport]
		public enum Layout { manual, vertical, horizontal, flow };

		[ScriptExport]
		public enum LayoutProp { marginLeft, marginRight, marginTop, marginBottom, 
			paddingHorizontal, paddingVertical, verticalAlign, horizontalAlign };
        
		[ScriptExport]
		public enum BoundsMode { auto, autoWidth, autoHeight, manual };

		[ScriptExport]
		public enum ScaleMode { stretch, crop };


		#endregion

		#region properties

		/// <summary>
		/// Static, so each font is created once on first access and then shared by every
		/// TileContext.
		/// </summary>
		private static Font _boldFont;
		private static Font _italicFont;
		private static Font _regularFont;
		private static Font _strikeoutFont;
		private static Font _underlineFont;
		private static Font _smallBoldFont;
		private static Font _smallItalicFont;
		private static Font _smallRegularFont;
		private static Font _smallStrikeoutFont;
		private static Font _smallUnderlineFont;

		#endregion
	}
}
