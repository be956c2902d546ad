/*
 * Offers a static string-drawing helper that reads an AttributedString's attribute runs through an
 * AttributedCharacterIterator.
 */
using GARREREN.LORRILIO.PocketPiccolo.Util;
using ValsaVio.Diagnostics;

namespace ValsaVio.Client
{
	internal class GraphicsUtils
	{
		// ===================================================
		#region Drawing methods

		public static void DrawString(Graphics2D g, AttributedString attStr,
									  float x, float y)
		{
			AttributedCharacterIterator runIter =
				new AttributedCharacterIterator(attStr);

			runIter.SetFirst();
			System.Collections.ArrayList attribs = runIter.GetAttributes();
			// GetAttributes returns null rather than an empty list when no range covers the first
			// character, so the method ends here.
			if (attribs == null)
				return;

			foreach (StringAttribute attrib in attribs) {
				// The end comes from the last-added range at the first character that holds this
				// key.
				int endIndex = runIter.GetRangeEnd(attrib);
			}
		}

		#endregion
	}
}
