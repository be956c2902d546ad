/*
 * Polygon shape as a ZZMLSGPath subtype adding no fields.
 */
using ValsaVio.Diagnostics;

namespace ValsaVio.Common
{
  public class ZZMLSGPolygon : ZZMLSGPath
  {
    public ZZMLSGPolygon()
      : base()
    {
    }
  }
}
