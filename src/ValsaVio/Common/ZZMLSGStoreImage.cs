/*
 * Image node holding a Path string and a ScaleMode.
 */
namespace ValsaVio.Common
{
  public class ZZMLSGStoreImage : ZZMLSGGraphicsObject
  {
    public string Path;
    public ZZMLSGScaleMode ScaleMode;

    public ZZMLSGStoreImage()
      : base()
    {
    }
  }
}
