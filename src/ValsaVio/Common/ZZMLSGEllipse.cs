/*
 * Ellipse shape built on ZZMLSGRectangle, reusing its bounds and Pen; constructors only forward.
 */
namespace ValsaVio.Common
{
  public class ZZMLSGEllipse : ZZMLSGRectangle
  {
    public ZZMLSGEllipse()
      : base()
    {
    }
    
    public ZZMLSGEllipse(short x, short y, short width, short height)
      : base(x,y,width,height)
    {
    }
  }
}
