/*
 * Line shape as a ZZMLSGPath subtype with no extra state.
 */
using ValsaVio.Diagnostics;

namespace ValsaVio.Common
{
  public class ZZMLSGLine : ZZMLSGPath
  {
    public ZZMLSGLine()
      : base()
    {
    }
  }
}
