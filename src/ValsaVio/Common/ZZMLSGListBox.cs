/*
 * List box built on ZZMLSGText, adding a string item list plus flags for user-entered items and
 * sorting; every constructor makes it focusable and editable.
 */
using System.Collections;
using ValsaVio.Diagnostics;

namespace ValsaVio.Common
{
  public class ZZMLSGListBox : ZZMLSGText
  {
    public bool AllowUserItem = false;
    public bool Sorted = false;
    public ArrayList ListItems = new ArrayList();
    
    public ZZMLSGListBox()
      : base()
    {
      Focusable = Editable = true;
    }
    
    /// <summary>
    /// Uses the parameterless base, so Width and Height stay at the -1 unset marker.
    /// </summary>
    public ZZMLSGListBox(string text)
      : base()
    {
      Text = text;
      Focusable = Editable = true;
    }
    
    public ZZMLSGListBox(short x, short y, short width, short height)
      : base(x,y,width,height,null)
    {
      Focusable = Editable = true;
    }
    
    public ZZMLSGListBox(string text, short x, short y, short width, short height)
      : base(x,y,width,height,text)
    {
      Focusable = Editable = true;
    }
  }
}
