/*
 * Linear gradient with endpoints, colour stops, units and integer scale and offset, defaulting to
 * a (0,0) to (1,0) vector in objectBoundingBox units.
 */
using System.Collections;
using System;
using System.Runtime.CompilerServices;

namespace ValsaVio.Common
{
  public class ZZMLSGLinearGradient
  {
    public string ID;
    public short X1=0, Y1=0, X2=1, Y2=0;
    public ArrayList Stops = new ArrayList();
    public ZZMLSGGradientUnits GradientUnits = ZZMLSGGradientUnits.objectBoundingBox;
    public int scaleX = 1, scaleY = 1, offsetX = 0, offsetY = 0;

    public ZZMLSGLinearGradient()
    {
    }

    public ZZMLSGLinearGradient(ZZMLSGLinearGradient lg)
    {
      if( lg != null )
      {
        ID = lg.ID;
        X1 = lg.X1;
        Y1 = lg.Y1;
        X2 = lg.X2;
        Y2 = lg.Y2;
        // Each stop is copied into a new ZZMLSGStop, so the copy shares no stop with its source.
        Stops = new ArrayList(lg.Stops.Count);
        foreach( ZZMLSGStop stop in lg.Stops )
          Stops.Add( new ZZMLSGStop(stop) );
        GradientUnits = lg.GradientUnits;
        scaleX = lg.scaleX;
        scaleY = lg.scaleY;
        offsetX = lg.offsetX;
        offsetY = lg.offsetY;
      }
    }
  }
}
