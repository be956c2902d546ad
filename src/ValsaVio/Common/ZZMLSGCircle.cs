/*
 * Circle variant of the ellipse shape; constructors just forward to ZZMLSGEllipse.
 */
namespace ValsaVio.Common
{
  public class ZZMLSGCircle : ZZMLSGEllipse
  {
    public ZZMLSGCircle()
      : base()
    {
    }
    
    public ZZMLSGCircle(short x, short y, short width, short height)
      : base(x,y,width,height)
    {
    }
  }
}
