/*
 * Gradient colour stop of a short offset and a colour; the copy constructor gives the copy its own
 * colour object.
 */
namespace ValsaVio.Common
{
  public class ZZMLSGStop
  {
    public short Offset;
    public ZZMLSGColor Color;

    public ZZMLSGStop()
    {
    }

    public ZZMLSGStop(ZZMLSGStop stop)
    {
      if( stop != null )
      {
        Offset = stop.Offset;
        Color = new ZZMLSGColor( stop.Color );
      }
    }
  }
}
