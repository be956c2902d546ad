using ValsaVio.Runtime.Interop;

namespace ValsaVio.Client
{
	/// <summary>
	/// An <c>enum</c> to indicate the type of layout desired. This is usually used
	/// when setting the tile <c>Layout</c> for a tileset.
	/// </summary>
	/// <remarks>
	/// <see cref="ValsaVio.Client.ITileSet" />.Layout
	/// </remarks>
	[ScriptExport]
	public enum Layout:int
	{
		/// <summary>
		/// Layout the items manually via set property.
		/// </summary>
		[ScriptExport]
		manual,
		/// <summary>
		/// Layout the items in a vertical list one per row.
		/// </summary>
		[ScriptExport]
		vertical,
		/// <summary>
		/// Layout the items in a horizontal list one per column.
		/// </summary>
		[ScriptExport]
		horizontal,
		/// <summary>
		/// Layout the items in a flow resizing the container when necessary.
		/// </summary>
		[ScriptExport]
		flow
	}

	/// <summary>
	/// An <c>enum</c> to indicate how a Tile should draw its contents. 
	/// </summary>
	[ScriptExport]
	public enum TileType:int
	{
		/// <summary>
		/// Values follow declaration order from 0, so inserting or reordering members renumbers
		/// those after it. An unset TileType reads as split.
		/// </summary>
		[ScriptExport]
		split,
		[ScriptExport]
		full,
		[ScriptExport]
		subleased
	}

	/// <summary>
	/// An <c>enum</c> to indicate all possible props when specifying layout constraint
	/// props on a tile.
	/// </summary>
	[ScriptExport]
	public enum LayoutProp:int
	{
		/// <summary>
		/// Each prop's number is its position. Add new props at the end so existing numbers stay
		/// the same.
		/// </summary>
		[ScriptExport]
		marginLeft,
		[ScriptExport]
		marginRight,
		[ScriptExport]
		marginTop,
		[ScriptExport]
		marginBottom,
		[ScriptExport]
		paddingHorizontal,
		[ScriptExport]
		paddingVertical,
		[ScriptExport]
		verticalAlign,
		[ScriptExport]
		horizontalAlign,
	}

	/// <summary>
	/// <c>enum</c> to indicate the type of text alignment to use for tiles or labels.
	/// </summary>
	[ScriptExport]
	public enum TextAlignment:int
	{
		[ScriptExport]
		left,
		[ScriptExport]
		center,
		[ScriptExport]
		right
	}

	/// <summary>
	/// <c>enum</c> to indicate how an image is placed relative to the text.
	/// </summary>
	[ScriptExport]
	public enum ContentAlignment:int
	{
		/// <summary>
		/// imageLeft is 0, so it is what an unset field of this type holds.
		/// </summary>
		[ScriptExport]
		imageLeft,
		[ScriptExport]
		imageRight,
		[ScriptExport]
		imageUnderTextLeft,
		[ScriptExport]
		imageUnderTextCenter
	}

	/// <summary>
	/// <c>enum</c> to indicate what scaletype should be used when rendering an image to
	/// a given tile.
	/// </summary>
	[ScriptExport]
	public enum ScaleMode:int
	{
		/// <summary>
		/// stretch is 0, so it applies when no scale mode is set.
		/// </summary>
		[ScriptExport]
		stretch,
		[ScriptExport]
		crop
	}

	/// <summary>
	/// <c>enum</c> to indicate the input mode for a given text box.
	/// </summary>
	[ScriptExport]
	public enum InputMode:int
	{
		/// <summary>
		/// Numbering starts at 1, so a zero or unset InputMode matches no named member.
		/// </summary>
		[ScriptExport]
		t9 = 1,
		[ScriptExport]
		number = 2,
		[ScriptExport]
		text = 3
	}


	[ScriptExport]
	public enum ClientPlatform:int
	{
		/// <summary>
		/// WM is 0, so an unset ClientPlatform reads as WM.
		/// </summary>
		[ScriptExport]
		WM,
		[ScriptExport]
		J2ME,
		[ScriptExport]
		J2SE,
		[ScriptExport]
		RIM
	}
}
