/*
 * Image node with an Href string and optional raw image bytes in ImageData.
 */
namespace ValsaVio.Common
{
  public class ZZMLSGImage : ZZMLSGGraphicsObject
  {
    public string Href;
    public byte[] ImageData;

    public ZZMLSGImage()
      : base()
    {
    }
  }
}
