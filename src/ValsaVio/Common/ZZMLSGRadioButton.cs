/*
 * Focusable radio-button widget; its four constructors pass optional text and bounds straight to
 * ZZMLSGWidget, adding no state of their own.
 */
using ValsaVio.Diagnostics;

namespace ValsaVio.Common
{
  public class ZZMLSGRadioButton : ZZMLSGWidget
  {
    public ZZMLSGRadioButton()
      : base()
    {
    }
  
    public ZZMLSGRadioButton(string text)
      : base(text)
    {
    }
  
    public ZZMLSGRadioButton(short x, short y, short width, short height)
      : base(x,y,width,height)
    {
    }
  
    public ZZMLSGRadioButton(string text, short x, short y, short width, short height)
      : base(text,x,y,width,height)
    {
    }
  }
}
