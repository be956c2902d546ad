/*
 * Abstract base for the drawable ZZMLSG nodes, holding identity, bounds, visibility, focus
 * targets, fill and a parent/child tree. X and Y remember whether they were assigned, Width and
 * Height use -1 for unset, and their setters move BoundsMode out of automatic sizing.
 */
using System.Collections;
using System;
using System.Runtime.CompilerServices;

namespace ValsaVio.Common
{
  public abstract class ZZMLSGGraphicsObject
  {
    public string ID;
    public ArrayList Children;
    public ZZMLSGBoundsMode BoundsMode;
    const short UNINITIALIZED = -1;
    short _x, _y;
    public short X
    {
      get { return _x; }
      set { x_initialized = true; _x = value; }
    }
    public short Y
    {
      get { return _y; }
      set { y_initialized = true; _y = value; }
    }
    public bool XWasSet
    {
      get { return x_initialized; }
      set { x_initialized = value; }
    }
    public bool YWasSet
    {
      get { return y_initialized; }
      set { y_initialized = value; }
    }
    short _width = UNINITIALIZED;
    public short Width
    {
      get { return _width; }
      set
      {
        // Fixing the width takes it out of automatic sizing: Auto becomes AutoHeight and AutoWidth
        // becomes Manual; other modes stay as they are.
        if( BoundsMode == ZZMLSGBoundsMode.Auto )
          BoundsMode = ZZMLSGBoundsMode.AutoHeight;
        else if( BoundsMode == ZZMLSGBoundsMode.AutoWidth )
          BoundsMode = ZZMLSGBoundsMode.Manual;
        _width = value;
      }
    }
    short _height = UNINITIALIZED;
    public short Height
    {
      get { return _height; }
      set
      {
        // Mirrors Width: Auto becomes AutoWidth and AutoHeight becomes Manual, so setting both
        // from Auto ends in Manual.
        if( BoundsMode == ZZMLSGBoundsMode.Auto )
          BoundsMode = ZZMLSGBoundsMode.AutoWidth;
        else if( BoundsMode == ZZMLSGBoundsMode.AutoHeight )
          BoundsMode = ZZMLSGBoundsMode.Manual;
        _height = value;
      }
    }
    /// <summary>
    /// Relies on the -1 sentinel, so a height explicitly set to -1 still reads as unset.
    /// </summary>
    public bool HeightWasSet
    {
      get { return Height != UNINITIALIZED; }
    }
    public bool WidthWasSet
    {
      get { return Width != UNINITIALIZED; }
    }
    public ZZMLSGRect Bounds
    {
      get
      {
        // Returns a fresh struct, so changing the result does not move the object.
        return new ZZMLSGRect(X,Y,Width,Height);
      }
      set
      {
        // Assigns through the property setters, so it marks X and Y as set and adjusts BoundsMode.
        X = value.X;
        Y = value.Y;
        Width = value.Width;
        Height = value.Height;
      }
    }
    public bool Visible = true;
    public bool Focusable = false;
    public bool OwnerDrawsFocus = false;
    public ZZMLSGFillStyle FillStyle = new ZZMLSGFillStyle();
    public ZZMLSGGraphicsObject Parent = null;
    public string FocusAfterUseID = null, LeftFocusID = null, RightFocusID = null, UpFocusID = null, DownFocusID = null;
    bool x_initialized = false, y_initialized = false;
    
    public ZZMLSGGraphicsObject()
    {
    }

    /// <summary>
    /// Creates the list on first use, skips duplicates, and sets Parent even when g was already a
    /// child.
    /// </summary>
    public void AddChild(ZZMLSGGraphicsObject g)
    {
      if( Children == null )
        Children = new ArrayList();
      if( !Children.Contains(g) )
        Children.Add(g);
      g.Parent = this;
    }

    public void RemoveChild(ZZMLSGGraphicsObject g)
    {
      if( Children != null )
      {
        Children.Remove(g);
        g.Parent = null;
      }
    }
  }
}
