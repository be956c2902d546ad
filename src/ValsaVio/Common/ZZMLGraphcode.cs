namespace ValsaVio.Common
{
	// Values for ZZMLGraphcode.Type
	public enum ZZMLGraphcode
	{
		None = 0,
		/// <summary>
		/// Array and String sit at 0x1000 and 0x2000, well above the scene-graph and
		/// non-scene-graph ranges, so they never collide with an element code.
		/// </summary>
		Array = 0x1000, // Custom type for arrays of objects
		String = 0x2000, // Custom type for strings

		// SceneGraph Types
		SceneNode = 0x101,
		/// <summary>
		/// Scene-graph codes run upward from 0x101; new elements should take the next unused value
		/// in this range.
		/// </summary>
		Rectangle = 0x102,
		Ellipse = 0x103,
		Circle = 0x104,
		Text = 0x105,
		Path = 0x106,
		Image = 0x107,
		CommandButton = 0x108,
		RadioButton = 0x109,
		CheckBox = 0x110,
		/// <summary>
		/// Codes continue as hex, so TextBox follows CheckBox at 0x110; 0x10A to 0x10F are unused.
		/// </summary>
		TextBox = 0x111,
		ListBox = 0x112,
		StoreImage = 0x113,
		Group = 0x114,
		Button = 0x115,

		// Non-SceneGraph Types
		Rect = 0x01,
		PathElement = 0x02,
		Color = 0x03,
		LinearGradient = 0x04,
		Stop = 0x05,
		StrokeStyle = 0x06,
		FillStyle = 0x07,
		Canvas = 0x08,
		Tile = 0x09,
	}

	// Values for StoreImage.ScaleMode
	public enum ZZMLSGScaleMode
	{
		Stretch = 0,
		Crop = 1
	}

	// Values for Rect.BoundsMode
	public enum ZZMLSGBoundsMode
	{
		Auto = 0,
		AutoWidth = 1,
		AutoHeight = 2,
		Manual = 3
	}

	// Values for various LineCap style properties
	public enum ZZMLSGLineCap
	{
		Butt = 0,
		Round = 1,
		Square = 2
	}

	// Values for Path.LineJoin
	public enum ZZMLSGLineJoin
	{
		Miter = 0,
		Round = 1,
		Bevel = 2
	}

	// Values for Path.PathElement.Type
	public enum ZZMLSGPathElementType
	{
		MoveToAbs = 0,
		MoveToRel = 1,
		LineToAbs = 2,
		LineToRel = 3,
		/// <summary>
		/// Vertical and horizontal elements each come as an absolute and relative pair, absolute
		/// always even.
		/// </summary>
		VerAbs = 4,
		VerRel = 5,
		HorAbs = 6,
		HorRel = 7,
		ClosePath = 8
	}

	// Values for LinearGradient.GradientUnits
	public enum ZZMLSGGradientUnits
	{
		userSpaceOnUse = 0,
		objectBoundingBox = 1
	}

	// Values for Text/Textbox horizontal alignment
	public enum ZZMLSGTextAlignment
	{
		Left,
		Center,
		Right
	}

	// Values for Text alignment
	public enum ZZMLSGContentAlignment
	{
		Left,
		Center,
		Right
	}

	// Values for TextBox.InputMode
	public enum ZZMLSGInputMode
	{
		/// <summary>
		/// Input modes start at 1, so zero is not a valid mode.
		/// </summary>
		T9 = 1,
		Number = 2,
		Text = 3
	}

	// Values for Text.FontStyle()
	public enum ZZMLSGFontStyle
	{
		Regular = 0,
		/// <summary>
		/// Members are plain sequential values, not bit flags, so only one style can be chosen.
		/// </summary>
		Bold,
		Italic,
		Underline,
		Strikeout
	}

	// Values for ActionCanvas.CommandButton.Type
	public enum ZZMLSGButtonType
	{
		Simple = 0,
		Check = 1,
		Radio = 2,
		Command = 3
	}
}
