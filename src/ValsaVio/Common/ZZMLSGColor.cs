/*
 * Mutable RGB colour with byte channels; the copy constructor leaves a null source as black
 * (0,0,0) since fields default to zero.
 */
namespace ValsaVio.Common
{
  public class ZZMLSGColor
  {
    public byte Red, Green, Blue;
    
    public ZZMLSGColor()
      : base()
    {
    }

    public ZZMLSGColor(byte red, byte green, byte blue)
    {
      Red = red;
      Green = green;
      Blue = blue;
    }
    
    public ZZMLSGColor(ZZMLSGColor color)
    {
      if( color != null )
      {
        Red = color.Red;
        Green = color.Green;
        Blue = color.Blue;
      }
    }
  }
}
