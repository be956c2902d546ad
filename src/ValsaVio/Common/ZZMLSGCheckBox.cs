/*
 * Focusable checkbox widget whose four constructors only forward optional text and bounds to
 * ZZMLSGWidget, which sets Focusable.
 */
using ValsaVio.Diagnostics;

namespace ValsaVio.Common
{
  public class ZZMLSGCheckBox : ZZMLSGWidget
  {
    public ZZMLSGCheckBox()
      : base()
    {
    }
  
    public ZZMLSGCheckBox(string text)
      : base(text)
    {
    }
  
    public ZZMLSGCheckBox(short x, short y, short width, short height)
      : base(x,y,width,height)
    {
    }
  
    public ZZMLSGCheckBox(string text, short x, short y, short width, short height)
      : base(text,x,y,width,height)
    {
    }
  }
}
