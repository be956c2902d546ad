/*
 * Focusable text-box widget; its four constructors only forward optional text and bounds to
 * ZZMLSGWidget.
 */
using ValsaVio.Diagnostics;

namespace ValsaVio.Common
{
  public class ZZMLSGTextBox : ZZMLSGWidget
  {
    public ZZMLSGTextBox()
      : base()
    {
    }
  
    public ZZMLSGTextBox(string text)
      : base(text)
    {
    }
  
    public ZZMLSGTextBox(short x, short y, short width, short height)
      : base(x,y,width,height)
    {
    }
  
    public ZZMLSGTextBox(string text, short x, short y, short width, short height)
      : base(text,x,y,width,height)
    {
    }
  }
}
