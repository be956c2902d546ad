/*
 * Serves as a tile's top-level drawing surface, exported to script. Its x and y cannot be set
 * directly, and its size is kept at least as large as the area the tile's client control grants
 * for the current canvas type. LayoutChildren sizes the canvas from its bounds mode and its
 * children, fires onResize once the tile has loaded, and clamps the result to that area. Bounds
 * updates then rescale the node to the available width and refresh the scrollbar indicators. The
 * canvas also owns lookup state shared by all its descendants: the id table, the directional and
 * after-use focus maps, the default focus targets and the hotkey tooltips. Script handlers for
 * activate, deactivate, resize, previous and next are called inside try blocks, so their
 * exceptions are logged instead of propagated.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Drawing;
using System.Runtime.CompilerServices;
using GARREREN.LORRILIO.PocketPiccolo;
using GARREREN.LORRILIO.PocketPiccolo.Nodes;
using GARREREN.LORRILIO.PocketPiccolo.Util;
using ValsaVio.Common.ScriptingRuntime.ObjectModel;
using ValsaVio.Diagnostics;
using ValsaVio.Runtime.Interop;

namespace ValsaVio.Client
{
  [ScriptExport] public class Canvas : Drawable
  {

    #region Event Handlers ---------------------------------------------------

    /// <summary>
    /// Add and remove are synchronized on the instance, so script and client threads can subscribe
    /// concurrently without losing delegates; the same pattern repeats for each event below.
    /// </summary>
    [ScriptExport] public event ClientEventHandler onActivate
    { [MethodImpl(MethodImplOptions.Synchronized)] add  { _activateHandler += value; } 
      [MethodImpl(MethodImplOptions.Synchronized)] remove  { _activateHandler -= value; }
    }
    private ClientEventHandler _activateHandler;

    [ScriptExport] public event ClientEventHandler onDeactivate
    { [MethodImpl(MethodImplOptions.Synchronized)] add  { _deactivateHandler += value; } 
      [MethodImpl(MethodImplOptions.Synchronized)] remove  { _deactivateHandler -= value; }
    }
    private ClientEventHandler _deactivateHandler;

    [ScriptExport] public event ClientEventHandler onResize
    { [MethodImpl(MethodImplOptions.Synchronized)] add  { _resizeHandler += value; } 
      [MethodImpl(MethodImplOptions.Synchronized)] remove  { _resizeHandler -= value; }
    }
    private ClientEventHandler _resizeHandler;

    [ScriptExport] public event ClientEventHandler onPrevious
    { [MethodImpl(MethodImplOptions.Synchronized)] add  { _previousHandler += value; } 
      [MethodImpl(MethodImplOptions.Synchronized)] remove  { _previousHandler -= value; }
    }
    private ClientEventHandler _previousHandler;

    [ScriptExport] public event ClientEventHandler onNext
    { [MethodImpl(MethodImplOptions.Synchronized)] add  { _nextHandler += value; } 
      [MethodImpl(MethodImplOptions.Synchronized)] remove  { _nextHandler -= value; }
    }
    private ClientEventHandler _nextHandler;

    #endregion
    //==========================================================================

    #region Public Properties ------------------------------------------------

    public override Tile tile {get {return _tile;}}
    private Tile _tile;

    /// <summary>
    /// Once a tile is attached, only thumb, quarter, full, detail and dialog are accepted;
    /// _internal or any other value is logged and leaves the type unchanged. Without a tile, any
    /// value is stored.
    /// </summary>
    [ScriptExport] public CanvasType type 
    { 
      get {return _canvasType;} 
      set 
        { 
          if (tile != null)
          {
            switch (value)
            {
              case CanvasType.thumb:
              case CanvasType.quarter:
              case CanvasType.full:
              case CanvasType.detail:
                break; // the only allowable type changes once the tile is valid
              case CanvasType.dialog:
                if (requestedHeight > 0)
                  height = requestedHeight; // let them shrink the height
                break;
              default:
                LOG.INFO("Invalid canvas type: " + value);
                return;
            }
          }
          _canvasType=value;
          // Available size depends on the type, so layout must run again for the new clamping to
          // take effect.
          OnChange(); // Force rearranging in case this happens after we're shown
        }
    }
    private CanvasType _canvasType;
    /// <summary>
    /// Last sizes asked for through the width/height setters or setBounds, before clamping, so a
    /// later switch to dialog can restore a smaller requested height.
    /// </summary>
    private float requestedWidth=0, requestedHeight=0;

    [ScriptExport] public Drawable firstChild {get {return FirstChildImpl;}}
    [ScriptExport] public Drawable lastChild {get {return LastChildImpl;}}
    [ScriptExport] public void appendChild (Drawable child) {AppendChildImpl (child);}
    [ScriptExport] public void insertBefore(Drawable newChild, Drawable referenceChild) 
                                   {InsertBeforeImpl(newChild,referenceChild);}
    [ScriptExport] public void removeChild (Drawable child) {RemoveChildImpl (child);}
    [ScriptExport] public void replaceChild(Drawable newChild, Drawable oldChild) 
                                   {ReplaceChildImpl(newChild,oldChild);}
    [ScriptExport] public void removeAllChildren()          {RemoveAllChildrenImpl();}

    //-------------------------------------
    // Properties
    //-------------------------------------
    public override float x
    {
      get { return base.x; }
      // The canvas is always positioned by its owner; script writes to x and y are logged and
      // dropped.
      set { LOG.INFO ("Not allowed to set x of a Canvas.  Change ignored."); }
    }
    public override float y
    {
      get { return base.y; }
      set { LOG.INFO ("Not allowed to set y of a Canvas.  Change ignored."); }
    }
    public override float width
    {
      get {return base.width;}
      // Stores the request, then enforces a minimum of availableWidth; for example, a request of
      // 200 with 240 available yields 240, while 300 yields 300.
      set 
      { 
        requestedWidth = value;
        float avail = availableWidth;
        base.width = value < avail ? avail : value; 
      }
    }
    public override float height
    {
      get {return base.height;}
      set 
      { 
        requestedHeight = value;
        // Dialog canvases may be shorter than the available height; every other type is clamped up
        // to it.
        if (type==CanvasType.dialog)                              
          base.height = value;
        else
        {
          float avail = availableHeight;
          base.height = value < avail ? avail : value; 
        }
      }
    }
    public override BoundsMode boundsMode
    {
      get { return base.boundsMode; }
      set
      {
        base.boundsMode = value;
        // Forces LayoutChildren to recompute size under the new mode.
        InvalidateLayout();
      }
    }
    /// <summary>
    /// Script-facing bounds are clamped like the width/height setters: width to at least
    /// availableWidth, and height to at least availableHeight except for dialogs, where the floor
    /// is 0. Internal canvases pass through unclamped and do not update the requested size.
    /// </summary>
    public override void setBounds(float x, float y, float w, float h)
    {
      float tentWidth  = w;
      float tentHeight = h;
      if (type!=CanvasType._internal)
      {
        requestedWidth  = w;
        requestedHeight = h;
        float availW    = availableWidth;
        float availH    = type==CanvasType.dialog ? 0 : availableHeight;
        tentWidth       = w < availW ? availW : w; 
        tentHeight      = h < availH ? availH : h; 
      }
      base.setBounds(x, y, tentWidth, tentHeight);
    }
    /// <summary>
    /// Reports the fixed size the client control assigns to this canvas type; unlike
    /// availableHeight, full-style types always get the full height here, whether or not the tile
    /// is split.
    /// </summary>
    [ScriptExport] public int guaranteedWidth
    {
      get
      {
        switch (_canvasType)
        {
          case CanvasType.thumb:    return tile.clientControl.ThumbCanvasWidth;      
          case CanvasType.quarter:  return tile.clientControl.QuarterCanvasWidth;        
          case CanvasType.full:
          case CanvasType.detail:
          case CanvasType.dialog:
          case CanvasType._internal:return tile.clientControl.FullCanvasWidth;      
          default: CONSTRAINT.FAIL("Canvas type in illegal internal state: " + _canvasType); return 0;
        }
      }
    }
    [ScriptExport] public int guaranteedHeight
    {
      get
      {
        switch (_canvasType)
        {
          case CanvasType.thumb:    return tile.clientControl.ThumbCanvasHeight;      
          case CanvasType.quarter:  return tile.clientControl.QuarterCanvasHeight;        
          case CanvasType.full:
          case CanvasType.detail:
          case CanvasType.dialog:
          case CanvasType._internal:return tile.clientControl.FullCanvasHeight;      
          default: CONSTRAINT.FAIL("Canvas type in illegal internal state: " + _canvasType); return 0;
        }
      }
    }
    /// <summary>
    /// Returns the same per-type widths as guaranteedWidth, and is the floor used by the clamping
    /// in the setters and in LayoutChildren.
    /// </summary>
    [ScriptExport] public int availableWidth 
    {
      get
      {
        switch (_canvasType)
        {
          case CanvasType.thumb:    return tile.clientControl.ThumbCanvasWidth;      
          case CanvasType.quarter:  return tile.clientControl.QuarterCanvasWidth;        
          case CanvasType.full:
          case CanvasType.detail:	  
          case CanvasType.dialog:
          case CanvasType._internal: return tile.clientControl.FullCanvasWidth;      
          default: CONSTRAINT.FAIL("Canvas type in illegal internal state: " + _canvasType); return 0;
        }
      }
    }
    /// <summary>
    /// For thumb and quarter, returns the control's fixed sizes. For the full-style types, the
    /// height depends on the tile: FullCanvasHeight when the tile is a full tile, otherwise
    /// FullCanvasSplitHeight. Without a tile it warns and returns 0.
    /// </summary>
    [ScriptExport] public int availableHeight 
    {
      get
      {
        switch (_canvasType)
        {
          case CanvasType.thumb:    return tile.clientControl.ThumbCanvasHeight;      
          case CanvasType.quarter:  return tile.clientControl.QuarterCanvasHeight;     
          case CanvasType.full: 
          case CanvasType.detail:
          case CanvasType.dialog:
          case CanvasType._internal:
            if (tile!=null)
			{
		      if (tile.TileType==TileType.full)
				return tile.clientControl.FullCanvasHeight;
			  else
			    return tile.clientControl.FullCanvasSplitHeight;
			}

            CONSTRAINT.WARN ("Not allowed to access availableHeight of a Canvas not associated with a Tile");
            return 0;
          default: CONSTRAINT.FAIL("Canvas type in illegal internal state: " + _canvasType); return 0;
        }
      }
    }
    #region Symmetric with Drawable, but with a Canvas-specific implementation
    /// <summary>
    /// Slots 1 to 3 of _hotKeyIds hold the drawable id bound to each hotkey; slot 0 is never used,
    /// so indices match the key digit and the tooltip image table.
    /// </summary>
    [ScriptExport] 
    public void setHotKeyId (string hotKey, string drawableId)
    {
      switch (hotKey)
      {
        case "1":  _hotKeyIds[1] = drawableId; return;
        case "2":  _hotKeyIds[2] = drawableId; return;
        case "3":  _hotKeyIds[3] = drawableId; return;
        default : CONSTRAINT.FAIL("Only valid hotkeys are '1', '2', and '3'"); return;
      }
    }
    [ScriptExport] 
    public string getHotKeyId (string hotKey)                            
    {
      switch (hotKey)
      {
        case "1":  return _hotKeyIds[1] ;
        case "2":  return _hotKeyIds[2] ;
        case "3":  return _hotKeyIds[3] ;
        // Unknown keys fail the constraint check and yield null.
        default: CONSTRAINT.FAIL("Only valid hotkeys are '1', '2', and '3'"); return null;
      }
    }
    [ScriptExport] 
    public string defaultUpperFocusId   
    {get{return _defaultUpperFocusId;} set{_defaultUpperFocusId=value; _defaultUpperFocus=null;}}
    [ScriptExport]public string defaultLowerFocusId   
    {get{return _defaultLowerFocusId;} set{_defaultLowerFocusId=value; _defaultLowerFocus=null;}}
    [ScriptExport] 
    public ValsaVio.Client.WrappedTypes.Brush background {get{return new ValsaVio.Client.WrappedTypes.Brush(Brush);}
                                                        set{Brush=value.NativeBrush;}}
    [ScriptExport] 
    public Drawable getDrawableById(string id)
    {
      // Ids are looked up lower-cased, matching how RemoveChildFromTablesRecurse removes them, so
      // lookups ignore case as long as entries are stored lower-cased.
      Drawable d = IDTable[id.ToLower()] as Drawable;
      return d;
    }
    #endregion
    //-------------------------------------
    // Nodes cannot be invisible
    //-------------------------------------
    public override bool visible             {
		// Always reports visible; hiding is rejected through a constraint failure, while setting
		// true is a no-op.
		get{return true;} 
		set{if (value==false) CONSTRAINT.FAIL("Can't set Canvas.Visible=false");}
	}
	   

    //-------------------------------------
    // Misc overrides from Drawable
    //-------------------------------------
    public override void moveToFront()        {CONSTRAINT.FAIL("Can't set Canvas.MoveToFront");}
    public override void moveToBack()         {CONSTRAINT.FAIL("Can't call Canvas.MoveToBack");}
    /// <summary>
    /// A canvas is treated as a root by callers of parent, even when it sits under a clip node in
    /// the scene graph.
    /// </summary>
    public override Drawable parent           {get {return null;}}

    //-------------------------------------
    // Script methods
    //-------------------------------------
    [ScriptExport] public void  setLayout(Layout layoutType, ScriptObject layoutProps) 
    {
      // Script layout options arrive as a ScriptObject; only its properties table is passed on.
      if (layoutProps!=null)
        SetLayout(layoutType,layoutProps.properties); 
      else
        SetLayout(layoutType,null); 
    }
    public  void  setLayout(Layout layoutType, Hashtable layoutProps) 
    {
      if (layoutProps!=null)
        SetLayout(layoutType,layoutProps); 
      else
        SetLayout(layoutType,null); 
    }
    [ScriptExport] public void  setLayout(Layout layoutType) {SetLayout(layoutType,null);}
    #endregion
    //==========================================================================

    #region Class Interface   
    internal Canvas(Tile tile)               : this(tile,null)          {}
    /// <summary>
    /// Canvases created without an explicit type default to detail.
    /// </summary>
    internal Canvas(Tile tile, string id)    : this(tile,id,CanvasType.detail) {}

    #endregion
    //==========================================================================
    #region Member variables / Instance methods ------------------------------
    private HybridDictionary _idTable;
    private Drawable _defaultUpperFocus;
    private string   _defaultUpperFocusId;
    private Drawable _defaultLowerFocus;
    private string   _defaultLowerFocusId;
    private string[] _hotKeyIds;
    /// <summary>
    /// The focus maps are keyed by Drawable instance and hold target ids; each stays null until its
    /// first entry and returns to null when emptied.
    /// </summary>
    private HybridDictionary _focusAfterUse;
    private HybridDictionary _leftFocii;
    private HybridDictionary _rightFocii;
    private HybridDictionary _upFocii;
    private HybridDictionary _downFocii;
    private Image    _tooltip;
    private          bool _drawCurvedBgnd = false;
    /// <summary>
    /// These start at -1, meaning no value has been recorded yet.
    /// </summary>
    private          int  _lastAvailableWidth  = -1;
    private          int  _lastAvailableHeight = -1;
    /// <summary>
    /// Initial -1 guarantees that the first layout after load sees a size change for any
    /// non-negative size, so onResize fires at least once.
    /// </summary>
    private float _lastWidth = -1, _lastHeight = -1;
    private          bool _paintChildren = true;
          
    internal Canvas (Tile tile, string id, CanvasType type)
    {
      _tile = tile;
      _canvasType = type;
      this.id = id;
      background = Constants.CANVAS_BACKGROUND;
      // Index 0 is unused; slots 1 to 3 correspond to hotkeys "1" to "3".
      _hotKeyIds = new string[4]; // null initialized by .NET
      // The tooltip bitmaps are static, so they are loaded from the store by the first canvas
      // constructed and shared by all later canvases; index 0 stays null.
      if (_tooltipImages==null)
      {
        StorageNode store = ValsaVioControl.Store;
        string path = "/UI/Common/";
        _tooltipImages    = new ZZBitmap[4];
        _tooltipImages[1] = store.BitmapItem(path+"ToolTip1");
        _tooltipImages[2] = store.BitmapItem(path+"ToolTip2");
        _tooltipImages[3] = store.BitmapItem(path+"ToolTip3");
      }
    }    

    internal int LastAvailableWidth
    {
      get { return _lastAvailableWidth; }
      set { _lastAvailableWidth = value; }
    }
    internal int LastAvailableHeight
    {
      get { return _lastAvailableHeight; }
      set { _lastAvailableHeight = value; }
    }
    internal Drawable defaultUpperFocus    
    {get{return _defaultUpperFocus;}set{_defaultUpperFocus=value;_defaultUpperFocusId=null;}}

    /// <summary>
    /// Resolves the default focus id, then resolves the Id to an instance
    /// </summary>
    internal Drawable GetDefaultLowerFocus()
    {
      if (_defaultLowerFocus!=null)
        return _defaultLowerFocus;
      else if (_defaultLowerFocusId!=null)
        return getDrawableById(_defaultLowerFocusId);
        
      return null;
    }
    /// <summary>
    /// Resolves the default focus id, then resolves the Id to an instance
    /// </summary>
    internal Drawable GetDefaultUpperFocus()
    {
      if (_defaultUpperFocus!=null)
        return _defaultUpperFocus;
      else if (_defaultUpperFocusId!=null)
        return getDrawableById(_defaultUpperFocusId);
        
      return null;
    }

    internal void HideToolTip(Drawable drawable)
    {
      // The tooltip's Tag records the id of the drawable it was shown for, so only that drawable's
      // hide request removes it.
      if (_tooltip!=null && (string)_tooltip.Tag==drawable.id)
        HideToolTip();
    }

    /// <summary>
    /// Uses the first hotkey slot, from 1 to 3, whose id matches the drawable. A single Image is
    /// reused for all tooltips, with its bitmap taken from the same slot index. If no slot matches,
    /// nothing is shown.
    /// </summary>
    internal void ShowToolTip(Drawable drawable)
    {
      for (int i=1; i<=3; i++)
        if (_hotKeyIds[i]!=null && _hotKeyIds[i].Equals(drawable.id))
        {
          if (_tooltip==null)
            _tooltip = new Image();
          _tooltip.ZZBitmap = _tooltipImages[i];
          _tooltip.Tag      = drawable.id;
          ClientUtil.PointF cpt = drawable.ToolTipPosition;
          // Converts the drawable's tooltip anchor into this canvas's coordinates, so it can be
          // compared against VisibleBounds.
          cpt           = GetCanvasPoint(drawable, cpt);
          System.Drawing.RectangleF bounds  = VisibleBounds;

          if (cpt.X < bounds.X) // saftey net
            cpt.X = bounds.X;
          if (cpt.X > bounds.X+bounds.Width) // snap outside to fall close to the focus
            cpt.X = X + Width;
          if (cpt.Y < bounds.Y) // saftey net
            cpt.Y = bounds.Y;
          // Keeps the whole tooltip height inside the visible area by moving it up from the bottom
          // edge.
          if (cpt.Y > bounds.Y+bounds.Height - _tooltip.height) // safety net
            cpt.Y = bounds.Y+bounds.Height - _tooltip.height;
            
          // The tooltip is placed with its right edge on the anchor point, to the left of it.
          _tooltip.x    = cpt.X - _tooltip.width;
          _tooltip.y    = cpt.Y;
          AppendChildImpl (_tooltip);
          
          break;
       }
    }

    /// <summary>
    /// Applies LocalToParent at each step, climbing from f until the next parent is a Canvas or
    /// there is none. The point ends up in the coordinate space of the nearest Canvas ancestor, or
    /// of the root if none exists. A null node returns the point unchanged.
    /// </summary>
    internal ClientUtil.PointF GetCanvasPoint(PNode f, ClientUtil.PointF cpt)
    {
      GARREREN.LORRILIO.PocketPiccolo.Util.PointF t = new GARREREN.LORRILIO.PocketPiccolo.Util.PointF (cpt.X, cpt.Y);
      if (f!=null)
      {
        PNode sink = f;
        do 
        {
          t         = sink.LocalToParent(t);
          sink      = sink.Parent;
        }while(sink!=null && !(sink is Canvas));
      }
      return new ClientUtil.PointF (t.X, t.Y);
    }

    internal void HideToolTip()
    {
      if (_tooltip!=null)
        _tooltip.RemoveFromParent();
    }      

    /// <returns>A rectangle representing the portion of the Canvas that is 
    ///          actually visible on the physical scren (accounting for clipping
    ///          and scrollbars)
    /// </returns>
    internal System.Drawing.RectangleF VisibleBounds
    {
      get
      {
        // The inverse matrix is needed to bring the clip bounds back into canvas coordinates.
        CONSTRAINT.ENSURE(Matrix.IsInvertible, "Canvas matrix not invertible, can't compute VisibleBounds");
       
        System.Drawing.RectangleF bounds      = Bounds;
        PMatrix                   mx          = Matrix;
        PClip                     clip        = null;
        PNode                     parent      = Parent;

        //  We're limited by the clips: if any are involved
        if (parent is PClip)
        {
          clip        = parent as PClip;
          bounds      = mx.InverseTransform (clip.Bounds);
          bounds      = ClientUtil.IntersectionOfRectangles (bounds, Bounds);
        }
        else if (parent!=null && parent.Parent is PClip)
        {
          clip        = parent.Parent as PClip;
          bounds      = mx.InverseTransform (clip.Bounds);
          bounds      = parent.Matrix.InverseTransform (bounds);
          bounds      = ClientUtil.IntersectionOfRectangles (bounds, Bounds);
        }
        return bounds;
      }
    }
    
    internal void Dispose()                   {DisposeWidgets (this);}
    
    /// <summary>
    /// Dissociates all Widget instances to a don't care state
    /// Done in preparation for disposing of the controls
    /// </summary>
    private void DisposeWidgets (Drawable parent)
    {
      parent.leftFocusId      = null;
      parent.rightFocusId     = null;
      parent.upFocusId        = null;
      parent.downFocusId      = null;
      foreach (PNode child in parent)
        if (child is Drawable)
          DisposeWidgets (child as Drawable);
    }
    internal string GetFocusAfterUse(Drawable drawable)
    {
      if (_focusAfterUse == null)
        return null;
      // Returns null when no map exists or when the drawable has no entry.
      return _focusAfterUse[drawable] as string;
    }
    /// <summary>
    /// Passing a null toId removes the entry. The early return avoids allocating a map just to
    /// remove from it, and the map is dropped again once its last entry is removed.
    /// </summary>
    internal void SetFocusAfterUse(Drawable drawable, string toId)
    {
      if (_focusAfterUse==null && toId==null)
        return;
      if (_focusAfterUse==null)
        _focusAfterUse = new HybridDictionary();
      if (toId == null)
        _focusAfterUse.Remove(drawable);
      else
        _focusAfterUse[drawable] = toId;
      if (_focusAfterUse.Count==0)
        _focusAfterUse = null;
    }

    internal string GetLeftFocusId(Drawable drawable)         {return GetFocusId (_leftFocii, drawable);}
    internal void   SetLeftFocusId(Drawable drawable, string toId) {SetFocusId(ref _leftFocii, drawable, toId);}
    internal string GetRightFocusId(Drawable drawable)        {return GetFocusId (_rightFocii, drawable);}
    internal void   SetRightFocusId(Drawable drawable, string toId) {SetFocusId(ref _rightFocii, drawable, toId);}
    internal string GetUpFocusId(Drawable drawable)           {return GetFocusId (_upFocii, drawable);}
    internal void   SetUpFocusId(Drawable drawable, string toId)   {SetFocusId(ref _upFocii, drawable, toId);}
    internal string GetDownFocusId(Drawable drawable)         {return GetFocusId (_downFocii, drawable);}
    internal void   SetDownFocusId(Drawable drawable, string toId) {SetFocusId(ref _downFocii, drawable, toId);}

    internal string GetFocusId(HybridDictionary dictionary, Drawable drawable)
    {
      if (dictionary == null)
        return null;
      return dictionary[drawable] as string;
    }
    /// <summary>
    /// The map is passed by ref so the field itself is created lazily and reset to null when
    /// emptied; removing from a missing map briefly allocates and then discards one.
    /// </summary>
    internal void SetFocusId(ref HybridDictionary dictionary, Drawable drawable, string toId)
    {
      if (dictionary==null)
        dictionary = new HybridDictionary();
      if (toId == null)
        dictionary.Remove(drawable);
      else
        dictionary[drawable] = toId;
      if (dictionary.Count==0)
        dictionary = null;
    }

    /// <summary>
    /// Removes the drawable's id and every focus entry it owns from this canvas's tables, then does
    /// the same for each Drawable descendant, so removed subtrees leave no stale keys behind.
    /// </summary>
    internal void RemoveChildFromTablesRecurse(Drawable drawable)
    {
      if (drawable.id!=null)
        IDTable.Remove(drawable.id.ToLower());
      SetFocusAfterUse(drawable, null);
      SetLeftFocusId(drawable, null);
      SetRightFocusId(drawable, null);
      SetUpFocusId(drawable, null);
      SetDownFocusId(drawable, null);
      foreach (PNode child in drawable)
        if (child is Drawable)
          RemoveChildFromTablesRecurse(child as Drawable);
    }
    internal HybridDictionary IDTable
    {
      // Created on first access, so callers never see a null table through this getter.
      get{if (_idTable==null) _idTable=new HybridDictionary(); return _idTable;}
      set{_idTable=value;}
    }
    #endregion // --------------------------------------------------------------
    //==========================================================================
    #region Internal/Protected/Public Methods --------------------------------

    public override void Unload()             {UnloadDrawables (this);}
    public override void Load()               {LoadDrawables (this);}


    /// <summary>
    /// Pre-order walk that calls Load on each descendant Drawable. It skips the canvas itself,
    /// because this.Load() is the override that started the walk and calling it would recurse
    /// without end.
    /// </summary>
    private void LoadDrawables (Drawable drawable)
    {
      if (drawable != this)
        drawable.Load();
      PNode parent = drawable;
      int count   = parent.ChildrenCount;
      for (int i=0; i<count; i++)
      {
        PNode child = parent.GetChild(i);
        if (child is Drawable)
        {
          Drawable childd  = child as Drawable;
          LoadDrawables (childd);
        }
      }
    }
    /// <summary>
    /// Mirror of LoadDrawables for Unload, with the same self-skip for the same reason.
    /// </summary>
    internal void UnloadDrawables (Drawable drawable)
    {
      if (drawable != this)
        drawable.Unload();
      PNode parent = drawable;
      int count   = parent.ChildrenCount;      for (int i=0; i<count; i++)
      {
        PNode child = parent.GetChild(i);
        if (child is Drawable)
        {
          Drawable childd  = child as Drawable;
          UnloadDrawables (childd);
        }
      }
    }
    internal void OnDeactivate()
    {
      // The tile's active canvas is cleared before the script handler runs, so the handler already
      // sees this canvas as inactive.
      _tile.SetActiveCanvas (null);
      if (_deactivateHandler!=null)
      {
        try{_deactivateHandler (new ClientEventArgs(this));}
        catch (Exception e) {ClientUtil.LogException (tile, e, "onDeactivate");}
      }
    }
    internal void OnActivate()
    {
      // The canvas is made active before its handler runs. If the handler throws, OnViewChanged is
      // skipped and the exception is only logged.
      _tile.SetActiveCanvas (this);
      try
      {
        if (_activateHandler!=null)
          _activateHandler (new ClientEventArgs(this));
        _tile.OnViewChanged();
      }
      catch (Exception e) {ClientUtil.LogException (tile, e, "onActivate");}
    }
    internal void OnResize()
    {
      try {if (_resizeHandler!=null)_resizeHandler (new ClientEventArgs(this));}
      catch (Exception e) {ClientUtil.LogException (tile, e, "onResize");}
    }
    /// <summary>
    /// Returns null when no handler is registered. Otherwise it returns the args object passed to
    /// the handler, even if the handler threw.
    /// </summary>
    internal DetailEventArgs OnPrevious()
    {
      DetailEventArgs e=null;
      if (_previousHandler!=null)
        try {e = new DetailEventArgs (this);_previousHandler (e);}
        catch (Exception e2) {ClientUtil.LogException (tile, e2, "Canvas onPrevious");}
      return e;
    }
    internal DetailEventArgs OnNext()
    {
      DetailEventArgs e=null;
      if (_nextHandler!=null)
        try {e = new DetailEventArgs (this);_nextHandler (e);}
        catch (Exception e2) {ClientUtil.LogException (tile, e2, "Canvas onNext");}
      return e;
    }
    protected override void InternalUpdateBounds (float x, float y, float width, float height)
	{
	  // Rescales the node only when a tile exists, because ScaleCanvasToFit reads availableWidth,
	  // which goes through the tile.
	  if (tile!=null)
	    ScaleCanvasToFit();

      // Full canvases refresh the active full view's scrollbars; detail canvases refresh those of
      // the full view hosting the active detail view.
      if (_canvasType == CanvasType.full)
      {
        FullView view = tile.clientControl.ActiveFullView;
        if (view != null)
          view.fullNode.UpdateScrollbarIndicators();
      }
      else if (_canvasType == CanvasType.detail)
      {
        DetailView view = tile.clientControl.ActiveDetailView;
        if (view != null)
          view.fullView.fullNode.UpdateScrollbarIndicators();
      }
	}
    /// <summary>
    /// Tile-less and internal canvases use plain base layout. Otherwise the steps are: apply the
    /// auto bounds mode; fire onResize when the size changed after load; lay out children; fit to
    /// the children's extent; clamp to the available area.
    /// </summary>
    public override void LayoutChildren()
    {
      if (tile!=null) // The canvas of interest
      if (type!=CanvasType._internal)
      {
        // In autoHeight the height is reset to availableHeight, and in autoWidth the width to
        // availableWidth, before the children are laid out. In auto mode the size is kept as it is
        // here.
        if (boundsMode != BoundsMode.manual)
        {
          float w = width;
          float h = height;
          if (boundsMode == BoundsMode.autoHeight)
            h = availableHeight;
          else if (boundsMode == BoundsMode.autoWidth)
            w = availableWidth;

          SetBounds(0, 0, w, h);
        }

        if (tile.OnLoadCalled)
          if (boundsMode == BoundsMode.manual || width != _lastWidth || height != _lastHeight)
          {
            _lastWidth = width;
            _lastHeight = height;

            OnResize();
            tile.FullNode.UpdateScrollbarIndicators();
          }

        base.LayoutChildren();  // Canvases use layoutType to layout its children
        float newWidth  = width;
        float newHeight = height; // Autosize to exactly enclose its children
        // Fitting to children applies only to manual layout. The extent is the largest x+width and
        // y+height among Drawable children; for example, children reaching 180 by 420 give 180 by
        // 420, or 0 by 0 when there are none.
        if (_layoutType == Layout.manual && boundsMode != BoundsMode.manual)
        {
          float maxWidth = 0;
          float maxHeight = 0;
          if (ChildrenCount>0)
            foreach(PNode child in ChildrenReference)
              if (child is Drawable)
              {
                Drawable d = child as Drawable;
                float w = d.x + d.width;
                float h = d.y + d.height;
                maxWidth  = w > maxWidth  ? w : maxWidth;
                maxHeight = h > maxHeight ? h : maxHeight;
              }
          
          if (boundsMode == BoundsMode.auto || boundsMode == BoundsMode.autoWidth)
            newWidth = maxWidth;
          
          if (boundsMode == BoundsMode.auto || boundsMode == BoundsMode.autoHeight)
            newHeight = maxHeight;

        }
        float trueWidth   = availableWidth;
        float trueHeight  = availableHeight;
        // Final clamp; with 240 by 300 available, the 180 by 420 example becomes 240 by 420.
        // Dialog heights are not raised to the available height.
        newWidth  = newWidth  < trueWidth  ? trueWidth  : newWidth ;
        if(type!=CanvasType.dialog)
          newHeight = newHeight < trueHeight ? trueHeight : newHeight;
      
        SetBounds (0,0,newWidth,newHeight);
      }
      else
        base.LayoutChildren();
    }
    /// <summary>
    /// Scales by availableWidth/width so the scaled width equals the available width and the height
    /// keeps its aspect ratio. For example, width 480 and height 600 with 240 available give a
    /// factor of 0.5 and a 240 by 300 result. The width &gt; 0 check avoids division by zero.
    /// </summary>
    internal void ScaleCanvasToFit()
    {
      if (type!=CanvasType._internal && width > 0)
                
      {
	      float compressing   = availableWidth / width;
	      float scaledW       = width * compressing;
	      float scaledH       = height * compressing;
	      
	      // currently we handle only scaling with the matrix for children immediately in the canvas
	      ClientUtil.SetMatrixToBounds (this, x, y, scaledW, scaledH);
      }
    }

    //-------------------------------------
    // Protected methods
    //-------------------------------------
    internal bool DrawCurvedBgnd {get{return _drawCurvedBgnd;} set{_drawCurvedBgnd=value;}}
    protected override void Paint (PPaintContext paintContext)
    {
      if (Brush!=null)
      {
        GARREREN.LORRILIO.PocketPiccolo.Util.Graphics2D g = paintContext.Graphics;
        float t = paintContext.Scale;
        // When the paint scale is within 1% of 1, it is cancelled so the background fills at
        // exactly unit scale.
        if (t > 0.99f && t < 1.01f)
          g.ScaleTransform (1.0f/t);
        if (DrawCurvedBgnd)
        {
          // With slop 8, a 100 by 50 canvas gets a 100 by 42 top rectangle, two 16 by 16 circles
          // in the bottom corners starting at y=34, and an 84 by 8 strip between them at the
          // bottom edge, which rounds the two lower corners.
          int slop = 8;
          int slop2 = 2*slop;
          g.FillRectangle(Brush,X,Y,Width,Height-slop);
          g.FillEllipse(Brush,X,Y+Height-slop2,slop2,slop2);
          g.FillEllipse(Brush,X+Width-slop2,Y+Height-slop2,slop2,slop2);
          g.FillRectangle(Brush,X+slop,Y+Height-slop,Width-slop2,slop);
        }
        else
          g.FillRectangle(Brush,Bounds);
      }
    }
    internal bool PaintChildren {get{return _paintChildren;} set{_paintChildren=value;}}
    
    /// <summary>
    /// When child painting is off, only the canvas's own background is drawn, inside its transform;
    /// the push and pop must stay paired.
    /// </summary>
    public override void FullPaint(PPaintContext paintContext)
    {
      if (_paintChildren)
        base.FullPaint (paintContext);
      else
      {
        paintContext.PushTransform(MatrixReference);
        Paint (paintContext);
        paintContext.PopTransform(MatrixReference);
      }
    }
    #endregion
    //==========================================================================
    #region Static methods
    private static ZZBitmap[]       _tooltipImages;
    #endregion
//==============================================================================
  }
}
