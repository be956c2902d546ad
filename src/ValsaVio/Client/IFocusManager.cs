namespace ValsaVio.Client
{
	/// <summary>
	/// Interface to manage focus.
	/// </summary>
	public interface IFocusManager
	{
		/// <summary>
		/// Implementers must support both get and set. Only one Drawable holds focus at a time.
		/// </summary>
		Drawable Focus
		{
			get;
			set;
		}
	}
}
