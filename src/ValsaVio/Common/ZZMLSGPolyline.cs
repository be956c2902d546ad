/*
 * Polyline shape as a ZZMLSGPath subtype adding no fields.
 */
using ValsaVio.Diagnostics;

namespace ValsaVio.Common
{
  public class ZZMLSGPolyline : ZZMLSGPath
  {
    public ZZMLSGPolyline()
      : base()
    {
    }
  }
}
