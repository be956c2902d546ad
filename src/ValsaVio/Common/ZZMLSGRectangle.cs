/*
 * Rectangle shape with an optional Pen colour; the bounded constructor goes through the Bounds
 * setter.
 */
namespace ValsaVio.Common
{
  public class ZZMLSGRectangle : ZZMLSGGraphicsObject
  {
    public ZZMLSGColor Pen;

    public ZZMLSGRectangle()
      : base()
    {
    }
    
    public ZZMLSGRectangle(short x, short y, short width, short height)
      : base()
    {
      Bounds = new ZZMLSGRect(x,y,width,height);
    }
  }
}
