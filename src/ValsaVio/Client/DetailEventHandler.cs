/*
 * Declares a callback that takes a DetailEventArgs and returns nothing.
 */
namespace ValsaVio.Client
{
	public delegate void DetailEventHandler(DetailEventArgs args);
}
