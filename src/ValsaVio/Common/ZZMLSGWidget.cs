/*
 * Base for interactive controls: adds a Text string, and each of its four constructors makes the
 * instance focusable.
 */
using ValsaVio.Diagnostics;

namespace ValsaVio.Common
{
  public class ZZMLSGWidget : ZZMLSGGraphicsObject
  {
    public string Text;
    
    public ZZMLSGWidget()
      : base()
    {
      Focusable = true;
    }
    
    public ZZMLSGWidget(string text)
      : base()
    {
      Focusable = true;
      Text = text;
    }
    
    public ZZMLSGWidget(short x, short y, short width, short height)
      : base()
    {
      Focusable = true;
      // Assigned through the Bounds property, marking X and Y as set and updating BoundsMode.
      Bounds = new ZZMLSGRect(x,y,width,height);
    }
    
    public ZZMLSGWidget(string text, short x, short y, short width, short height)
      : base()
    {
      Focusable = true;
      Text = text;
      Bounds = new ZZMLSGRect(x,y,width,height);
    }
  }
}
