/*
 * Solid colour plus optional gradient fill, black by default; the copy constructor deep-copies
 * both.
 */
using System.Runtime.CompilerServices;

namespace ValsaVio.Common
{
  public class ZZMLSGFillStyle
  {
    public ZZMLSGColor Color;
    public ZZMLSGLinearGradient LinearGradient;
    
    public ZZMLSGFillStyle()
    {
      Color = new ZZMLSGColor(0, 0, 0);
    }

    public ZZMLSGFillStyle(ZZMLSGFillStyle fillStyle)
    {
      // A null source leaves both fields null, not black.
      if( fillStyle != null )
      {
        Color = new ZZMLSGColor( fillStyle.Color );
        LinearGradient = fillStyle.LinearGradient != null ? new ZZMLSGLinearGradient( fillStyle.LinearGradient ) : null;
      }
    }
  }
}
