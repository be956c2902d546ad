/*
 * Drawable is an abstract scene-graph node over PNode that exposes script-facing geometry,
 * visibility, focus, click and layout members. Most property setters write to the base node and
 * then call OnChange. OnChange raises the script onChange handler only when the drawable is
 * focusable and sits on the tile's active canvas or is chrome. Ids and directional focus ids live
 * in tables on the owning Canvas. A focus id set while a drawable is detached is kept in a
 * five-slot array and copied into the canvas when AddDrawableToTables runs. The child-editing
 * methods clear a subtree from its old canvas tables, reparent it, and then register it under the
 * new canvas. LayoutChildren places Drawable children vertically, horizontally or in a wrapping
 * flow, using the margins and paddings stored by SetLayout.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;
using ValsaVio.Diagnostics;
using ValsaVio.Common.ScriptingRuntime;
using GARREREN.LORRILIO.PocketPiccolo;
using GARREREN.LORRILIO.PocketPiccolo.Events;
using ValsaVio.Runtime.Interop;

namespace ValsaVio.Client {
  [ValsaVio.Runtime.Interop.ScriptExport]
  public abstract class Drawable : PNode 
  {
    /// <summary>
    /// Backing delegate for onClick, invoked only from OnClick. The other three events follow the
    /// same pattern. Their accessors are synchronized on the instance, and the On* methods raise
    /// them through these fields.
    /// </summary>
    private ClientEventHandler _onClick;
    [ValsaVio.Runtime.Interop.ScriptExport]
    public event ClientEventHandler onClick 
    {
      [MethodImpl(MethodImplOptions.Synchronized)]
      add 
      {
        _onClick += value;
      } 
      [MethodImpl(MethodImplOptions.Synchronized)]
      remove 
      {
        _onClick -= value;
      }
    }

    private ClientEventHandler _onFocusGained;
    [ValsaVio.Runtime.Interop.ScriptExport]
    public event ClientEventHandler onFocusGained 
    {
      [MethodImpl(MethodImplOptions.Synchronized)]
      add 
      {
        _onFocusGained += value;
      } 
      [MethodImpl(MethodImplOptions.Synchronized)]
      remove 
      {
        _onFocusGained -= value;
      }
    }
    
    private ClientEventHandler _onFocusLost;
    [ValsaVio.Runtime.Interop.ScriptExport]
    public event ClientEventHandler onFocusLost 
    {
      [MethodImpl(MethodImplOptions.Synchronized)]
      add 
      {
        _onFocusLost += value;
      } 
      [MethodImpl(MethodImplOptions.Synchronized)]
      remove 
      {
        _onFocusLost -= value;
      }
    }
    
    private ClientEventHandler _onChange;
    [ValsaVio.Runtime.Interop.ScriptExport]
    public event ClientEventHandler onChange 
    {
      [MethodImpl(MethodImplOptions.Synchronized)]
      add 
      {
        _onChange += value;
      } 
      [MethodImpl(MethodImplOptions.Synchronized)]
      remove 
      {
        _onChange -= value;
      }
    }

    /// <summary>
    /// Compared in OnClick against AppFocusPriority, the priority of the nearest enclosing client
    /// control. The default of 1 passes when no control is found, because that case yields 0.
    /// </summary>
    private int _focusPriority = 1;
    private string              _id              = null;
    private bool                _ownerDrawsFocus = false;
    private BoundsMode          _boundsMode      = BoundsMode.manual;
    private bool                _focusable       = false;
    protected Layout            _layoutType      = Layout.manual;
    private HybridDictionary    _layoutProps     = null;
    /// <summary>
    /// Pending focus targets indexed by FocusTargets. It is null until a focus id is set, and
    /// AddDrawableToTables resets it to null after copying the entries into a canvas.
    /// </summary>
    private string[]            _focusTable      = null;

    internal enum BindPropogation {
      None            = 0,
      OnStoreChange   = 1,  //On change to store data
      OnUIChange      = 2,  //On change to UI property
      Bidirectional   = 3   //OnStoreChange + OnUIChange
    }

    /// <summary>
    /// The numeric values are the slot indexes into _focusTable. AddDrawableToTables reads slots 0
    /// to 4 by these positions, so renumbering would send targets to the wrong direction.
    /// </summary>
    private enum FocusTargets  {
      AfterUse  = 0,
      Left      = 1,
      Right     = 2,
      Up        = 3,
      Down      = 4
    }

    /// <summary>
    /// Parsed in LayoutChildren from the strings "left", "center" and "right" stored by SetLayout.
    /// Any other or missing value falls back to Left.
    /// </summary>
    internal enum HorAlign      {
      Left      = 0,
      Center    = 1,
      Right     = 2
    }

    /// <summary>
    /// Parsed in LayoutChildren from "top", "middle" and "bottom", with Top as the fallback.
    /// </summary>
    internal enum VerAlign      {
      Top       = 0,
      Middle    = 1,
      Bottom    = 2
    }

    
    [ValsaVio.Runtime.Interop.ScriptExport]
    public string id 
    {
      get 
      {
        return _id;
      }
      set 
      {
        // The canvas is read once so the old id and the new id are handled in the same canvas.
        // Removal also clears the focus links of this drawable and its descendants in that canvas.
        // Re-adding restores only the targets still pending in _focusTable. Ids are stored
        // lowercased, so "OK" is registered as "ok".
        Canvas c = canvas;
        RemoveDrawableFromTables(c, this);
        _id = value;
        AddDrawableToTables(c, this);
      }
    }


    [ValsaVio.Runtime.Interop.ScriptExport]
    public virtual float x 
    {
      get
      {
        return base.X;
      }
      set 
      {
        // The base position is written first so that onChange handlers see the new value. y below
        // works the same way.
        base.X = value;
        OnChange();
      }
    }

    [ValsaVio.Runtime.Interop.ScriptExport]
    public virtual float y 
    {
      get 
      {
        return base.Y;
      }
      set 
      {
        base.Y = value;
        OnChange();
      }
    }

    [ValsaVio.Runtime.Interop.ScriptExport]
    public virtual float width 
    {
      get 
      {
        return base.Width;
      }
      set 
      {
        // Setting width fixes width: auto becomes autoHeight, and autoWidth becomes manual.
        // Setting width then height from auto ends in manual. The change goes through the
        // boundsMode setter, so onChange can fire twice for one assignment.
        base.Width = value;
        if (boundsMode==BoundsMode.auto) 
          boundsMode = BoundsMode.autoHeight;
        else if (boundsMode==BoundsMode.autoWidth) 
          boundsMode = BoundsMode.manual;
        OnChange();
      }
    }

    [ValsaVio.Runtime.Interop.ScriptExport]
    public virtual float height 
    {
      get 
      {
        return base.Height;
      }
      set 
      {
        base.Height = value;
        // This mirrors width: auto becomes autoWidth, and autoHeight becomes manual.
        if (boundsMode==BoundsMode.auto) 
          boundsMode = BoundsMode.autoWidth;
        else if (boundsMode==BoundsMode.autoHeight) 
          boundsMode = BoundsMode.manual;
        OnChange();
      }
    }


    /// <summary>
    /// Setting base bounds and then forcing manual mode calls OnChange twice: once from the
    /// boundsMode setter and once below. Any auto sizing mode is dropped.
    /// </summary>
    [ValsaVio.Runtime.Interop.ScriptExport]
    public virtual void setBounds(float x, float y, float width, float height) 
    {
      base.SetBounds(x, y, width, height);
      boundsMode = BoundsMode.manual;
      OnChange();
    }

    [ValsaVio.Runtime.Interop.ScriptExport]
    public virtual BoundsMode boundsMode 
    {
      get 
      {
        return _boundsMode;
      }
      // Every assignment raises OnChange, even when the value is unchanged. Width, height and
      // setBounds route through here, which is why they can raise it twice.
      set 
      {
        _boundsMode = value;
        OnChange();
      }
    }

    [ValsaVio.Runtime.Interop.ScriptExport]
    public virtual bool visible 
    {
      get 
      {
        return Visible;
      }
      set 
      {
        Visible = value;
        // Hiding a drawable that currently holds the FullNode's focus moves that focus to the
        // FullNode's ZButton. Without this, focus would stay on an invisible node. Showing a
        // drawable never restores focus.
        if (!value)
        {
          Tile tile_ = tile;
          if (tile_ != null && tile_.FullNode != null) 
          {
            FullNode fullNode = tile_.FullNode;
            if (fullNode.Focus == this)
              fullNode.Focus = fullNode.ZButton;
          }
        }
        OnChange();
      }
    }
    
#region Focus


    [ValsaVio.Runtime.Interop.ScriptExport]
    public virtual bool focusable 
    {
      get 
      {
        return _focusable;
      }
      set 
      {
        // Pickable is kept equal to focusable, so picking follows focusability. A focused drawable
        // is repainted so its focus appearance matches the new state.
        _focusable = value;
        Pickable = value;
        if (hasFocus) 
          InvalidatePaint();
        OnChange();
      }
    }

    /// <summary>
    /// Returns true only when the drawable is focusable and has an ancestor IFocusManager. It does
    /// not check whether the manager actually kept the assignment.
    /// </summary>
    [ValsaVio.Runtime.Interop.ScriptExport]
    public bool requestFocus() 
    {
      if (focusable) 
      {
        IFocusManager focusManager = FocusManager;
        if (focusManager!=null) 
        {
          focusManager.Focus = this;
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// true if this drawable has the focus of its owning focus manager
    /// </summary>
    public bool hasFocus 
    {
      get 
      {
        IFocusManager focusManager = FocusManager;
        if (focusManager!=null) 
        {
          return (focusManager.Focus==this);
        }
        return false;
      }
    }

    /// <summary>
    /// Stored only. No member of this class reads it.
    /// </summary>
    public bool ownerDrawsFocus 
    {
      get 
      {
        return _ownerDrawsFocus;
      }
      set 
      {
        _ownerDrawsFocus = value;
      }
    }   

    [ValsaVio.Runtime.Interop.ScriptExport]
    public Canvas canvas 
    {
      get 
      {
        // Walks up through Drawable parents until it reaches a Canvas, and returns this when this
        // is itself a Canvas. If the top Drawable ancestor is not a Canvas, the last assignment
        // yields null. Parents that are not Drawables end the walk, because parent returns null
        // for them.
        Drawable d = this;
        Canvas c = d as Canvas;
        while (d.parent!=null && !(d is Canvas)) 
        {
          c = d.parent as Canvas;
          d = d.parent;
        }
        return c;
      }
    }

    [ValsaVio.Runtime.Interop.ScriptExport]
    public virtual Tile tile 
    {
      get 
      {
        Tile tile = null;
        Canvas canvas = this.canvas;
        // Without a canvas the tile is found through the first FullNode among the raw PNode
        // ancestors, excluding this node. The result is null when no FullNode or no FullCanvas
        // exists.
        if (canvas==null) 
        {
          //Hack: find tile via parent node of type FullNode
          GARREREN.LORRILIO.PocketPiccolo.PNode pNode = this;
          FullNode fullNode = null;
          while (pNode.Parent!=null && fullNode==null) 
          {
            pNode = pNode.Parent;
            fullNode = pNode as FullNode;
          }
          if (fullNode != null && fullNode.FullCanvas != null)
            tile = fullNode.FullCanvas.tile;
        }
        else 
          tile = canvas.tile;
        return tile;
      }
    }
    #endregion         

    [ValsaVio.Runtime.Interop.ScriptExport]
    public virtual void moveToFront() 
    {
      MoveToFront();
    }

    [ValsaVio.Runtime.Interop.ScriptExport]
    public virtual void moveToBack() 
    {
      MoveToBack();
    }

    /// <summary>
    /// Goes through the same gating as a real click, so a non-focusable drawable ignores it.
    /// </summary>
    [ValsaVio.Runtime.Interop.ScriptExport]
    public void doClick() 
    {
      OnClick();
    }

    [ValsaVio.Runtime.Interop.ScriptExport]
    public string focusAfterUseId
    {
      get
      {
        // All five focus-id properties behave alike. The getter reads from the canvas and returns
        // null while detached.
        Canvas canvas = this.canvas;
        if (canvas!=null)
          return canvas.GetFocusAfterUse(this);
        return null;
      }
      // The canvas is updated only when attached, but the value is always recorded in _focusTable.
      // This lets AddDrawableToTables apply it once the drawable joins a canvas.
      set
      {
        Canvas canvas = this.canvas;
        if (canvas!=null)
          canvas.SetFocusAfterUse(this, value);
        AddFocusTarget(Drawable.FocusTargets.AfterUse, value);
      }
    }

    [ValsaVio.Runtime.Interop.ScriptExport]
    public string leftFocusId
    {
      get
      {
        Canvas canvas = this.canvas;
        if (canvas!=null)
          return canvas.GetLeftFocusId(this);
        return null;
      }
      set
      {
        Canvas canvas = this.canvas;
        if (canvas!=null)
          canvas.SetLeftFocusId(this, value);
        AddFocusTarget(Drawable.FocusTargets.Left, value);
      }
    }

    [ValsaVio.Runtime.Interop.ScriptExport]
    public string rightFocusId
    {
      get
      {
        Canvas canvas = this.canvas;
        if (canvas!=null)
          return canvas.GetRightFocusId(this);
        return null;
      }
      set
      {
        Canvas canvas = this.canvas;
        if (canvas!=null)
          canvas.SetRightFocusId(this, value);
        AddFocusTarget(Drawable.FocusTargets.Right, value);
      }
    }

    [ValsaVio.Runtime.Interop.ScriptExport]
    public string upFocusId
    {
      get
      {
        Canvas canvas = this.canvas;
        if (canvas!=null)
          return canvas.GetUpFocusId(this);
        return null;
      }
      set
      {
        Canvas canvas = this.canvas;
        if (canvas!=null)
          canvas.SetUpFocusId(this, value);
        AddFocusTarget(Drawable.FocusTargets.Up, value);
      }
    }

    [ValsaVio.Runtime.Interop.ScriptExport]
    public string downFocusId
    {
      get
      {
        Canvas canvas = this.canvas;
        if (canvas!=null)
          return canvas.GetDownFocusId(this);
        return null;
      }
      set
      {
        Canvas canvas = this.canvas;
        if (canvas!=null)
          canvas.SetDownFocusId(this, value);
        AddFocusTarget(Drawable.FocusTargets.Down, value);
      }
    }

    [ValsaVio.Runtime.Interop.ScriptExport]
    public virtual Drawable parent 
    {
      get 
      {
        return Parent as Drawable;
      }
    }


    [ValsaVio.Runtime.Interop.ScriptExport]
    public Drawable nextSibling 
    {
      get 
      {
        Drawable next = null;
        if (Parent!=null) 
        {
          PNode parent = Parent;
          bool found = false;
          // Returns the child that follows this one in the parent's order. The result is null when
          // this is last or when that next node is not a Drawable; later Drawables are not
          // searched.
          foreach (PNode node in parent) 
          {
            if (found) 
            {
              next = node as Drawable; 
              break;
            }
            else if (node==this) 
            {
              found = true;
            }
          }
        }
        return next;
      }
    }

        
    [ValsaVio.Runtime.Interop.ScriptExport]
    public Drawable previousSibling 
    {
      get 
      {
        Drawable prev = null;
        if (Parent!=null) {
          PNode parent = Parent;
          // Keeps the node seen just before reaching this. The result is null when this is the
          // first child or when the preceding node is not a Drawable.
          foreach (PNode node in parent) 
          {
            if (node==this) break;
            prev = node as Drawable;
          }
        }
        return prev;
      }
    }

    /// <summary>
    /// Setting focusable through the property also sets Pickable to false. Its OnChange call raises
    /// nothing because the drawable is not focusable. MouseDown is routed to OnClick for the
    /// drawable's whole life.
    /// </summary>
    internal Drawable() 
    {
      this.focusable = false;
      this.MouseDown += new PInputEventHandler(this.Drawable_MouseDown);
    }

    /// <summary>
    /// Empty virtual hooks for subclasses.
    /// </summary>
    public virtual void Load() 
    {
    }

    public virtual void Unload() 
    {
    }
    
    private void   AddFocusTarget(Drawable.FocusTargets focusKey, string focusTarget) 
    {
      // Allocates all five slots on first use. Setting a null target stores null, which
      // AddDrawableToTables then skips.
      if (_focusTable==null)
        _focusTable=new String[5];
      _focusTable[(int)focusKey] = focusTarget;
    }

    private void RemoveDrawableFromTables(Canvas c, Drawable drawable) 
    {
      // Does nothing when there is no canvas, so detached subtrees need no cleanup. Ids are
      // removed in lowercase, matching how they are added.
      if (c!=null && drawable!=null) 
      {
        string theid = drawable.id;
        if (theid!=null)
          c.IDTable.Remove(theid.ToLower());
        
        // Clearing all five directions prevents stale focus links from surviving in the old canvas
        // after the drawable moves or changes id.
        c.SetFocusAfterUse(drawable, null);
        c.SetLeftFocusId(drawable, null);
        c.SetRightFocusId(drawable, null);
        c.SetUpFocusId(drawable, null);
        c.SetDownFocusId(drawable, null);

        //Remove from tables for children as well
        foreach (PNode node in drawable) 
        {
          if (node is Drawable)
            RemoveDrawableFromTables(c, node as Drawable);
        }

      }
    }

    private void AddDrawableToTables(Canvas c, Drawable drawable) 
    {
      if (c!=null && drawable!=null) 
      {
        string theid = drawable.id;
        // Lowercasing makes lookups case-insensitive. A duplicate id replaces the earlier drawable
        // in the table rather than failing.
        if (theid!=null)
          c.IDTable[theid.ToLower()]=drawable;
        
        Drawable t = drawable as Drawable;
        if (t._focusTable!=null) 
        {
          // Slot numbers match FocusTargets: 0 is AfterUse, 1 Left, 2 Right, 3 Up and 4 Down. Only
          // non-null entries are applied.
          string focusAfterUse = t._focusTable[0];
          if (focusAfterUse!=null)
            c.SetFocusAfterUse(drawable, focusAfterUse);

          string leftFocus = t._focusTable[1];
          if (leftFocus!=null)
            c.SetLeftFocusId(drawable, leftFocus);

          string rightFocus = t._focusTable[2];
          if (rightFocus!=null)
            c.SetRightFocusId(drawable, rightFocus);

          string upFocus = t._focusTable[3];
          if (upFocus!=null)
            c.SetUpFocusId(drawable, upFocus);

          string downFocus = t._focusTable[4];
          if (downFocus!=null)
            c.SetDownFocusId(drawable, downFocus);

          // clean-ups
          t._focusTable = null;
        }
        
        //Add to tables for children as well
        foreach (PNode node in drawable) 
        {
          if (node is Drawable)
            AddDrawableToTables(c, node as Drawable);
        }
      }
    }
    
    /// <summary>
    /// Handles a click only when the drawable is focusable, is on the active canvas or chrome, and
    /// has a FocusPriority at least equal to the enclosing control's. For example, priority 1
    /// against an app priority of 2 returns false and does nothing. An exception from the handler
    /// is logged and not propagated, and AfterOnClick still runs.
    /// </summary>
    public virtual bool OnClick() 
    {
      bool clicked = false;
      Canvas canvas = this.canvas;
      Tile tile_ = this.tile;
      bool isvisiblecanvas = tile_!=null && tile_.activeCanvas==canvas;
      if (focusable && (isvisiblecanvas || IsChrome) && this.FocusPriority>=AppFocusPriority ) 
      {
        clicked = true;
        requestFocus();

        if (_onClick!=null) 
          try 
          {
            _onClick(new ClientEventArgs(this));
          }
          catch (Exception except)
          {
            ClientUtil.LogException(this.tile, except, "Drawable onClick");
          }
        AfterOnClick();
      }
      return clicked;
    }

    private int AppFocusPriority
    {
      get
      {
        // The loop tests a node only while it has a parent, so the root itself is never examined.
        // It stops at the first FullNode or DialogNodeBase and uses that node's clientControl. The
        // result is 0 when none is found or the control is null.
        PNode p = this;
        ValsaVioControl b=null;
        Object o;
        while(p.Parent!=null)
        {
          o = p; 
          if(o is FullNode)
          { 
            b=((FullNode)o).clientControl;
            break;
          }
          if(o is DialogNodeBase)
          {
            b=((DialogNodeBase)o).clientControl;
            break;
          }
          p=p.Parent;
        }

        if(b!=null)
          return b.FocusPriority;    
        return 0;
      }
    }
    public virtual void OnFocusGained() 
    {
      Canvas canvas = this.canvas;
      Tile tile_ = this.tile;
      bool isvisiblecanvas = tile_!=null && tile_.activeCanvas==canvas;
      // Uses the same gate as OnClick minus the priority check. Repainting and showing the tooltip
      // happen even when no handler runs. The tooltip appears only for attached drawables that
      // have an id.
      if (focusable && (isvisiblecanvas || IsChrome) && _onFocusGained!=null )
        try 
        {
          _onFocusGained(new ClientEventArgs(this));
        }
        catch (Exception except)
        {
          ClientUtil.LogException(this.tile, except, "Drawable onFocusGained");
        }
      
      InvalidatePaint();
      
      if (canvas!=null && _id!=null)
        canvas.ShowToolTip( this );
    }
    
    public virtual void OnFocusLost() 
    {
      // Mirrors OnFocusGained. The tooltip is hidden only under the same canvas and id conditions
      // under which it was shown.
      Canvas canvas = this.canvas;
      Tile tile_ = this.tile;
      bool isvisiblecanvas = tile_!=null && tile_.activeCanvas==canvas;
      if (focusable && (isvisiblecanvas || IsChrome) && _onFocusLost!=null)
        try 
        {
          _onFocusLost(new ClientEventArgs(this));
        }
        catch (Exception except)
        {
          ClientUtil.LogException(this.tile, except, "Drawable onFocusLost");
        }
      
      InvalidatePaint();

      if ( canvas != null && _id != null )
        canvas.HideToolTip();
    }

    /// <summary>
    /// Called by nearly every setter and child edit. Non-focusable drawables, or those on an
    /// inactive non-chrome canvas, never raise onChange. Handler exceptions are logged and
    /// swallowed.
    /// </summary>
    public virtual void OnChange() 
    {      
      Canvas canvas = this.canvas;
      Tile tile_ = this.tile;
      bool isvisiblecanvas = tile_!=null && tile_.activeCanvas==canvas;
      if (focusable && (isvisiblecanvas || IsChrome) && _onChange!=null)
        try 
        {
          _onChange(new ClientEventArgs(this));
        }
        catch (Exception except)
        {
          ClientUtil.LogException(this.tile, except, "Drawable onChange");
        }
    }      

    /// <summary>
    /// Moves focus to the drawable named by focus-after-use. Nothing happens when that id is not
    /// found or the target refuses focus because it is not focusable.
    /// </summary>
    public virtual void AfterOnClick() 
    {
      Canvas canvas = this.canvas;
      if (canvas!=null) 
      {
        string request = canvas.GetFocusAfterUse(this);
        if (request!=null) 
        {
          Drawable drawable = canvas.getDrawableById(request);
          if (drawable!=null) 
            drawable.requestFocus();
        }
      }
    }

    public int FocusPriority
    {
      get
      {
        return _focusPriority;
      }
      set
      {
        _focusPriority = value;
      }
    }
    /// <summary>
    /// Scrolls only vertically, animating the canvas offset with scale 1 and rotation 0. For
    /// example, bounds.Y 100 and Y 60 raise OffsetY by 40. Y 500 with Height 50 against a bottom of
    /// 520 lowers it by 30. The result is null when no canvas exists or no scroll is needed.
    /// </summary>
    public GARREREN.LORRILIO.PocketPiccolo.Activities.PActivity EnsureVisible() 
    {
      GARREREN.LORRILIO.PocketPiccolo.Activities.PActivity activity = null;
      Canvas canvas = this.canvas;
      if (canvas!=null) 
      {
          System.Drawing.RectangleF bounds = canvas.VisibleBounds;
          if (Y < bounds.Y)
            activity = canvas.AnimateToPositionScaleRotation(
              0, canvas.OffsetY+(bounds.Y-Y),
              1, 0,
              350);
          else if ((Y + Height) > (bounds.Y + bounds.Height))
            activity = canvas.AnimateToPositionScaleRotation(
              0, canvas.OffsetY-(Y+Height-(bounds.Y+bounds.Height)),
              1, 0,
              350);
      }
      return activity;
    }

    /// <summary>
    /// The bottom-right corner of the node, computed from X, Y, Width and Height.
    /// </summary>
    public virtual ClientUtil.PointF ToolTipPosition
    {
      get
      {
        return new ClientUtil.PointF(X+Width, Y+Height);
      }
    }

#region Layout
    internal void SetLayout(Layout layoutType, System.Collections.Hashtable layoutProps) 
    {
      // Earlier properties are discarded first, so each call replaces the whole set. Keys are
      // lowercased and unknown keys are ignored. Each key is parsed inside its own try, so one bad
      // value is logged without stopping the rest.
      _layoutProps = null;
      if (layoutProps!=null) 
      {
        foreach (object o in layoutProps.Keys) 
        {
          try 
          {
            string prop = ScriptConvert.toString(o).ToLower();
            switch (prop) 
            {
            case "margin" :

              // The split keeps empty entries, so values must be separated by a single space or a
              // single comma. "1,2,3,4" gives top 1, right 2, bottom 3, left 4. "5" sets all four
              // sides to 5. "1, 2, 3, 4" yields seven parts and fails the check.
              string[] ms = ScriptConvert.toString(layoutProps[o]).Split(' ', ',');
              ValsaVio.Diagnostics.CONSTRAINT.REQUIRE(ms.Length == 4 || ms.Length == 1, "layout property 'margin' must specify 4  or 1 values");
              if(ms.Length == 4)
              {
                SetLayoutProp(LayoutProp.marginTop   , ScriptConvert.toSingle(ms[0]));
                SetLayoutProp(LayoutProp.marginRight , ScriptConvert.toSingle(ms[1]));
                SetLayoutProp(LayoutProp.marginBottom, ScriptConvert.toSingle(ms[2]));
                SetLayoutProp(LayoutProp.marginLeft  , ScriptConvert.toSingle(ms[3]));
              }
              else
              {

                float value = ScriptConvert.toSingle(ms[0]);
                SetLayoutProp(LayoutProp.marginTop   , value);
                SetLayoutProp(LayoutProp.marginRight , value);
                SetLayoutProp(LayoutProp.marginBottom, value);
                SetLayoutProp(LayoutProp.marginLeft  , value);
              }
              break;
            case "margin-left" :
              SetLayoutProp(LayoutProp.marginLeft, ScriptConvert.toSingle(layoutProps[o]));
              break;
            case "margin-right" :
              SetLayoutProp(LayoutProp.marginRight, ScriptConvert.toSingle(layoutProps[o]));
              break;
            case "margin-top" :
              SetLayoutProp(LayoutProp.marginTop, ScriptConvert.toSingle(layoutProps[o]));
              break;
            case "margin-bottom" :
              SetLayoutProp(LayoutProp.marginBottom, ScriptConvert.toSingle(layoutProps[o]));
              break;              
            case "padding-horizontal" :
              SetLayoutProp(LayoutProp.paddingHorizontal, ScriptConvert.toSingle(layoutProps[o]));
              break;
            case "padding-vertical" :
              SetLayoutProp(LayoutProp.paddingVertical, ScriptConvert.toSingle(layoutProps[o]));
              break;
            case "vertical-align" :
              string align = ScriptConvert.toString(layoutProps[o]);
              // The comparison is case-sensitive, so only lowercase values are accepted. An
              // invalid value is logged and leaves any previous setting absent, because the table
              // was cleared at the start.
              if (align.Equals("top") || align.Equals("middle") || align.Equals("bottom"))
                SetLayoutProp(LayoutProp.verticalAlign, align);
              else
                ClientUtil.LogError(tile, "setLayout vertical-align, invalid value: "+align);
              break;
            case "horizontal-align" :
              align = ScriptConvert.toString(layoutProps[o]);
              if (align.Equals("left") || align.Equals("center") || align.Equals("right"))
                SetLayoutProp(LayoutProp.horizontalAlign, align);
              else
                ClientUtil.LogError(tile, "setLayout horizontal-align, invalid value: "+align);
              break;
            }
          }
          catch (Exception except)
          {
            ClientUtil.LogException(this.tile, except, "setLayout");
          }
        }
      }
      // The type is assigned after the properties. The final InvalidateLayout applies the new type
      // even when no properties were given.
      _layoutType = layoutType;
      this.InvalidateLayout();
    }

    /// <summary>
    /// Each call invalidates layout, so SetLayout may invalidate several times before the type is
    /// set.
    /// </summary>
    internal void SetLayoutProp(LayoutProp prop, object value)
    {
      if (_layoutProps==null)
        _layoutProps = new HybridDictionary();
      _layoutProps[prop] = value;
      this.InvalidateLayout();
    }

    internal string GetStringLayoutProp(LayoutProp prop) 
    {
      if (_layoutProps==null) return null; 
      Object o = _layoutProps[prop];
      if (o!=null)
        return (string)o;
      else return null;
    }

    /// <summary>
    /// Unboxes directly to float, so values must have been stored as float, as SetLayout does
    /// through toSingle. Missing values read as 0.
    /// </summary>
    internal float GetFloatLayoutProp(LayoutProp prop) 
    {
      if (_layoutProps==null) return (float)0; 
      Object o = _layoutProps[prop];
      if (o!=null)
        return (float)o;
      else return (float)0;
    }
    
    /// <summary>
    /// The base layout runs first, and manual layout stops there. Children are positioned through
    /// the x and y setters, so each move can raise that child's onChange. The final sizing uses
    /// base SetBounds or Height rather than the script setters, which leaves boundsMode unchanged.
    /// </summary>
    public override void LayoutChildren() 
    {
      base.LayoutChildren();
      if (_layoutType==Layout.manual) return;

      float marginLeft    = GetFloatLayoutProp(LayoutProp.marginLeft);
      float marginRight   = GetFloatLayoutProp(LayoutProp.marginRight);
      float marginTop     = GetFloatLayoutProp(LayoutProp.marginTop);
      float marginBottom  = GetFloatLayoutProp(LayoutProp.marginBottom);
      
      string align;
      switch (_layoutType) 
      {
      case Layout.vertical:
        align = GetStringLayoutProp(LayoutProp.horizontalAlign);
        HorAlign hAlign = HorAlign.Left;
        if (align!=null) 
        {
          if (align.Equals("center"))
            hAlign = HorAlign.Center;
          else if (align.Equals("right"))
            hAlign = HorAlign.Right;
        }

        // A Canvas uses its available width; other containers use their widest Drawable child.
        float maxWidth = 0f;
        if (this is Canvas)
          maxWidth = (this as Canvas).availableWidth;
        else if (ChildrenCount > 0) 
        {
          foreach (PNode p in ChildrenReference)
            if (p is Drawable) 
            {
              Drawable d = (p as Drawable);
              float wd = d.width;
              maxWidth = wd>maxWidth ? wd : maxWidth;
            }
        }

        bool first = true;
        // Vertical stacking starts from the node's own Y, while x ignores X. For example, with Y
        // 10, marginTop 5, padding 4 and children 20 and 30 high, the children land at 15 and 39.
        // offsetY ends at 69, giving a height of 59 plus marginBottom.
        float offsetY = Y + marginTop;
        float paddingV = GetFloatLayoutProp(LayoutProp.paddingVertical);

        if (ChildrenCount>0) 
        {
          foreach (PNode p in ChildrenReference)
            if (p is Drawable) 
            {
              Drawable d = (p as Drawable);
              if (first) first = false;
              else offsetY += paddingV;
              if (hAlign==HorAlign.Left)
                d.x = marginLeft;
              else if (hAlign==HorAlign.Center)
                d.x = marginLeft + (maxWidth/2f) - (d.width/2f);
              else if (hAlign==HorAlign.Right)
                d.x = marginLeft + maxWidth - d.width;
              d.y = offsetY;
              offsetY += d.height;
            }
        }
        SetBounds(X, Y, marginLeft+maxWidth+marginRight, offsetY-Y+marginBottom);
        break;
      case Layout.horizontal:
        align = GetStringLayoutProp(LayoutProp.verticalAlign);
        VerAlign vAlign = VerAlign.Top;
        if (align!=null) 
        {
          if (align.Equals("middle"))
            vAlign = VerAlign.Middle;
          else if (align.Equals("bottom"))
            vAlign = VerAlign.Bottom;
        }
        
        //Compute maxHeight from children 
        float maxHeight = 0f;
        if (ChildrenCount > 0) 
        {
          foreach (PNode p in ChildrenReference)
            if (p is Drawable) 
            {
              Drawable d = (p as Drawable);
              float hd = d.height;
              maxHeight = hd>maxHeight ? hd : maxHeight;
            }
        }

        bool first2 = true;
        // Horizontal placement starts at marginLeft without X. Padding goes only between children,
        // so widths 30 and 20 with padding 5 and margins 0 end at offsetX 55, which becomes the
        // width with marginRight added.
        float offsetX = marginLeft;
        float paddingH = GetFloatLayoutProp(LayoutProp.paddingHorizontal);

        //Foreach child layout accordingly
        if (ChildrenCount>0) 
        {
          foreach (PNode p in ChildrenReference)
            if (p is Drawable) 
            {
              Drawable d = (p as Drawable);
              if (first2) first2 = false;
              else offsetX += paddingH;
              if (vAlign==VerAlign.Top)
                d.y = marginTop;
              else if (vAlign==VerAlign.Middle)
                d.y = marginTop + (maxHeight/2f) - (d.height/2f);
              else if (vAlign==VerAlign.Bottom)
                d.y = marginTop + maxHeight - d.height;
              d.x = offsetX;
              offsetX += d.width;
            }
        }
        SetBounds(X, Y, offsetX+marginRight, marginTop+maxHeight+marginBottom);
        break;
      case Layout.flow:
        float offsetXf = marginLeft;
        float offsetYf = marginTop;

        float paddingHF = GetFloatLayoutProp(LayoutProp.paddingHorizontal);
        float paddingVF = GetFloatLayoutProp(LayoutProp.paddingVertical);

        float maxChildHeightF = 0f;
        bool firstf = true;

        if (ChildrenCount>0) 
        {
          foreach (PNode p in ChildrenReference)
            if (p is Drawable) 
            {
              Drawable d = (p as Drawable);
              // The first child never wraps. Later children wrap when their right edge would pass
              // X + width - marginRight. For example, with width 100, margins 0, padding 10 and
              // three children 40 wide, the first two sit at 0 and 50, and the third wraps to x 0
              // on the next row.
              if (firstf) firstf = false;
              else if (offsetXf+d.width > (X+width)-marginRight) 
              {
                offsetXf = marginLeft;
                // The next row starts below the tallest child of the finished row plus the
                // vertical padding.
                offsetYf += paddingVF + maxChildHeightF;
                maxChildHeightF = 0f;
              }
              d.x = offsetXf;
              d.y = offsetYf;
              maxChildHeightF = d.height>maxChildHeightF ? d.height : maxChildHeightF;
              offsetXf += d.width + paddingHF;
            }
        }

        // Flow sets only the height. The width stays as it was, since it defines the wrap limit.
        Height = offsetYf+maxChildHeightF+marginBottom;

        break;
      }
    }

#endregion


    #region Scene Graph
    /// <summary>
    /// Null when there are no children or the first child is not a Drawable. LastChildImpl works
    /// the same for the last child.
    /// </summary>
    internal Drawable FirstChildImpl 
    {
      get 
      {
        if (ChildrenCount>0)
          return ChildrenReference[0] as Drawable;
        return null;
      }
    }
    
    internal Drawable LastChildImpl 
    {
      get 
      { 
        if (ChildrenCount>0)
          return ChildrenReference[ChildrenCount-1] as Drawable;
        return null;
      }
    }

    internal void AppendChildImpl(Drawable child) 
    {
      CONSTRAINT.REQUIRE(this is Canvas || this is Group, "Can only add children to Canvases or Groups");
      PNode p = child as PNode;
      if (p!=null) 
      {
        // The child's old canvas must be read before AddChild changes its parent chain, so its id
        // and focus links leave the old tables. They are then registered in this node's canvas, or
        // in none if this is detached.
        RemoveDrawableFromTables(child.canvas, child);
        AddChild(p);
        AddDrawableToTables(this.canvas, child);
        OnChange();
      }
    }

    internal void InsertBeforeImpl(Drawable newChild, Drawable referenceChild) 
    {
      CONSTRAINT.REQUIRE(this is Canvas || this is Group, "Can only add insert to Canvases or Groups");
      PNode add = newChild as PNode;
      PNode reference = referenceChild as PNode;

      if (add!=null && reference!=null) 
      {
        bool inserted = false;
        // Inserts at the reference child's index so the new child precedes it. If the reference is
        // not found, the method appends instead, and onChange is then raised twice.
        for (int i = 0; i<ChildrenCount; i++) 
        {
          PNode p = ChildrenReference[i];
          if (p == reference)
          {
            inserted = true;
            RemoveDrawableFromTables(newChild.canvas, newChild);
            AddChild(i,add);
            AddDrawableToTables(this.canvas, newChild);
            break;
          }
        }
        if (!inserted) //Reference node not a child of this node
          AppendChildImpl(newChild);
        OnChange();
      }
    }

    internal void RemoveChildImpl(Drawable child) 
    {
      CONSTRAINT.REQUIRE(this is Canvas || this is Group, "Can only remove from Canvases or Groups");
      PNode p = child as PNode;
      if (p!=null) 
      {
        // Tables are cleared while the child can still reach its canvas. After RemoveChild,
        // child.canvas would no longer find it.
        RemoveDrawableFromTables(child.canvas, child);
        RemoveChild(p);        
        OnChange();
      }
    }

    internal void ReplaceChildImpl(Drawable newChild, Drawable oldChild) 
    {
      CONSTRAINT.REQUIRE(this is Canvas || this is Group, "Can only replace from Canvases or Groups");
      PNode add = newChild as PNode;
      PNode remove = oldChild as PNode;
      if (add!=null && remove!=null) 
      {
        // Replacement happens only when the old node is a child of this; the new one may come
        // from anywhere, as in appendChild. Otherwise nothing changes, but onChange is still raised.
        if (remove.Parent == this) 
        {
          // Both subtrees leave their current canvas tables before the swap. The new child is
          // registered after ReplaceWith, when newChild.canvas resolves through this tree.
          RemoveDrawableFromTables(newChild.canvas, newChild);
          RemoveDrawableFromTables(oldChild.canvas, oldChild);
          remove.ReplaceWith(add);
          AddDrawableToTables(newChild.canvas, newChild);
        }
        OnChange();
      }
    }

    internal void RemoveAllChildrenImpl() 
    {
      CONSTRAINT.REQUIRE(this is Canvas || this is Group, "Can only remove from Canvases or Groups");
      // Requires an attached canvas, otherwise canvas is null here. The whole subtree including
      // this node is cleared, and then this node alone is re-added so its own id stays registered.
      canvas.RemoveChildFromTablesRecurse(this);
      RemoveAllChildren();
      AddDrawableToTables(this.canvas, this);
      OnChange();
    }

    #endregion


    #region Control

    internal IFocusManager FocusManager 
    {
      get 
      {
        // The search starts at the parent, so a drawable that is itself an IFocusManager still
        // resolves to an ancestor. The result is null when the node is detached.
        IFocusManager fm = null;
        PNode p = this;
        while (p.Parent!=null) 
        {
          p = p.Parent;
          if (p is IFocusManager) 
          {
            fm = p as IFocusManager;
            break;
          }
        }
        return fm;
      }
    }

    internal bool IsChrome 
    {
      get 
      {
        // True when there is no canvas or the canvas type is _internal. This lets such drawables
        // pass the visible-canvas check in OnClick and the On* methods.
        if (canvas!=null && canvas.type!=CanvasType._internal) return false;
        else return true;
      }
    }
    #endregion


    private void Drawable_MouseDown(object sender, PInputEventArgs e) 
    {
      this.OnClick();
      // The event is marked handled even when OnClick rejected the click, so ancestors do not
      // receive this mouse-down.
      e.Handled=true; 
    }
  }

}
