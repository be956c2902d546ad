/*
 * Focusable command-button widget; its four constructors pass optional text and bounds straight to
 * ZZMLSGWidget, adding no state of their own.
 */
using ValsaVio.Diagnostics;

namespace ValsaVio.Common
{
  public class ZZMLSGCommandButton : ZZMLSGWidget
  {
    public ZZMLSGCommandButton()
      : base()
    {
    }
  
    public ZZMLSGCommandButton(string text)
      : base(text)
    {
    }
  
    public ZZMLSGCommandButton(short x, short y, short width, short height)
      : base(x,y,width,height)
    {
    }
  
    public ZZMLSGCommandButton(string text, short x, short y, short width, short height)
      : base(text,x,y,width,height)
    {
    }
  }
}
