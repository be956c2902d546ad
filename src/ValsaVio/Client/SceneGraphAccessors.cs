/*
 * Static helpers that hand back objects held inside wrapper types: the platform pen, color, brush
 * and font, the bitmap of an image and the tile of a full node. Each helper reads one member of
 * its argument.
 */
using System.Drawing;

using GARREREN.LORRILIO.PocketPiccolo;

using ValsaVio.Client.WrappedTypes;

namespace ValsaVio.Client
{
    public class SceneGraphAccessors
    {
        public static ZZBitmap GetZZBitmap(Image image)
        {
            return image.ZZBitmap;
        }

        public static System.Drawing.Pen GetNativePen(ValsaVio.Client.WrappedTypes.Pen pen)
        {
            return pen.NativePen;
        }

        public static System.Drawing.Color GetNativeColor(ValsaVio.Client.WrappedTypes.Color color)
        {
            return color.NativeColor;
        }

        public static System.Drawing.Brush GetNativeBrush(ValsaVio.Client.WrappedTypes.Brush brush)
        {
            return brush.NativeBrush;
        }

        public static System.Drawing.Font GetNativeFont(ValsaVio.Client.WrappedTypes.Font font)
        {
            return font.NativeFont;
        }

        public static Tile GetTile(FullNode node)
        {
            return node.Tile;
        }

        /// <summary>
        /// This is a type test, so it is true for a FullLayer or any subclass and false for null.
        /// </summary>
        public static bool IsFullLayer(PNode node)
        {
            return (node is FullLayer);
        }
    }
}
