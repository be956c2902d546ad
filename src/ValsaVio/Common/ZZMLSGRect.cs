/*
 * Short-coordinate rectangle struct; copied by value, so Set alters only the instance it is called
 * on.
 */
namespace ValsaVio.Common
{
  public struct ZZMLSGRect
  {
    public short X, Y, Width, Height;

    public ZZMLSGRect(short x, short y, short width, short height)
    {
      X = x;
      Y = y;
      Width = width;
      Height = height;
    }

    public void Set(short x, short y, short width, short height)
    {
      X = x;
      Y = y;
      Width = width;
      Height = height;
    }
  }
}
