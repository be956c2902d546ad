/*
 * Enumerations exported to scripts. ZZMLTile casts deserialized integers into BoundsMode and
 * ButtonType, so member order fixes their numeric values, while CanvasType is picked from a canvas
 * ID.
 */
using GARREREN.LORRILIO.PocketPiccolo;
using ValsaVio.Common.ScriptingRuntime;
using ValsaVio.Runtime.Interop;

namespace ValsaVio.Client
{
	[ScriptExport]
	public enum BoundsMode
	{
		[ScriptExport]
		auto,
		[ScriptExport]
		autoWidth,
		[ScriptExport]
		autoHeight,
		[ScriptExport]
		manual
	}

	[ScriptExport]
	public enum ButtonType
	{
		[ScriptExport]
		simple,
		[ScriptExport]
		check,
		[ScriptExport]
		radio,
		[ScriptExport]
		command,
		[ScriptExport]
		ratingStar,
		[ScriptExport]
		ratingInappropriate
	}
	[ScriptExport]
	public enum CanvasType
	{
		[ScriptExport]
		thumb,
		[ScriptExport]
		quarter,
		[ScriptExport]
		full,
		[ScriptExport]
		detail,
		[ScriptExport]
		dialog,
		/// <summary>
		/// Unlike every other member here, _internal has no ScriptExport attribute.
		/// </summary>
		_internal
	}
}
