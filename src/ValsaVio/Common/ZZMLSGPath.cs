/*
 * Pen-coloured shape whose outline data is held in the PathData list.
 */
using System.Collections;

namespace ValsaVio.Common
{
  public class ZZMLSGPath : ZZMLSGGraphicsObject
  {
    public ZZMLSGColor Pen;
    public ArrayList PathData;

    public ZZMLSGPath()
      : base()
    {
    }
  }
}
