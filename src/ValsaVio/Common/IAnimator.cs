/*
 * Exposes animation state: whether it is running, a finish time in milliseconds, and a mutex.
 */
using System.Threading;
using System.Runtime.CompilerServices;

namespace ValsaVio.Common
{
  public interface IAnimator
  {
    bool IsAnimating { get; }
    int AnimationFinishedMillis { get; }
    Mutex AnimationMutex { get; }
  }
} // namespace ValsaVio.Common
