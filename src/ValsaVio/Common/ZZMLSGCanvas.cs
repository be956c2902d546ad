/*
 * A group used as a drawing surface; both constructors replace the inherited black fill colour
 * with white (255,255,255).
 */
namespace ValsaVio.Common
{
  public class ZZMLSGCanvas : ZZMLSGGroup
  {
    public ZZMLSGCanvas()
      : base()
    {
      FillStyle.Color = new ZZMLSGColor(255,255,255);
    }
    
    public ZZMLSGCanvas(short x, short y, short width, short height)
      : base()
    {
      Bounds = new ZZMLSGRect(x,y,width,height);
      FillStyle.Color = new ZZMLSGColor(255,255,255);
    }
  }
}
