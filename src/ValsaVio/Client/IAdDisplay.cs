/*
 * Ad display contract: load from a FullNode passed by reference, unload, and toggle fast mode.
 */
namespace ValsaVio.Client
{
  public interface IAdDisplay
  {
    void LoadAd(ref FullNode fn);
    void UnloadAd();
    void EnableFastMode(bool on);
  }
}
