/*
 * Queue contract layered on IList and ICloneable, adding insert, remove and peek operations.
 */
namespace ValsaVio.Collections.Specialized
{
  using System.Collections;
  using System;

  public interface IQueue : IList, ICloneable
  {
    int Insert(object o);
    object Remove();
    object Peek();
  }
}
