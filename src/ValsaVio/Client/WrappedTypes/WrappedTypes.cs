/*
 * Wraps System.Drawing fonts, brushes, colors and pens in script-exported classes, each holding
 * one native object, and adds plain float Point and Rectangle value holders. The drawing wrappers
 * have only internal constructors, so code outside this assembly can only receive instances that
 * are already built. Assembly code gets the underlying object back through the internal Native
 * properties for drawing. Wrappers built from red, green and blue components are fully opaque, and
 * their ToString methods report the color channels.
 */
using ValsaVio.Runtime.Interop;

namespace ValsaVio.Client.WrappedTypes {
    [ ScriptExport ]
    public class Font {
        private System.Drawing.Font _font;
        internal Font(System.Drawing.Font font) {
            _font = font;
        }
        
        internal Font(string family, float size, System.Drawing.FontStyle style) {
            _font = new System.Drawing.Font(family, size, style);
        }

        internal System.Drawing.Font NativeFont {
            get { return _font; }
        }

        public override string ToString() {
            return _font.ToString();
        }
    }

    [ ScriptExport ]
    public class Brush {
        private System.Drawing.Brush _brush;
        
        internal Brush(System.Drawing.Brush b) {
            _brush = b;
        }
        
        internal Brush(int red, int green, int blue) {
            // FromArgb with three components sets alpha to 255 and throws ArgumentException if any
            // component is outside 0 to 255.
            _brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(red, green, blue));
        }

        internal Brush(System.Drawing.Color c) {
            _brush = new System.Drawing.SolidBrush(c);
        }

        internal System.Drawing.Brush NativeBrush {
            get { return _brush; }
        }

        public override string ToString() {
            // Only a solid brush has a single color to report, so Brush(255, 0, 0) prints
            // "Brush[A=255, R=255, G=0, B=0]". Any other brush kind falls back to object.ToString,
            // which gives the type name.
            if ( _brush is System.Drawing.SolidBrush ) {
                System.Drawing.SolidBrush sBrush = (System.Drawing.SolidBrush) _brush;
                return "Brush[A=" + sBrush.Color.A + ", R=" + sBrush.Color.R + ", G=" + sBrush.Color.G + ", B=" + sBrush.Color.B + "]";                
            }
            else {
                return base.ToString();
            }
        }
    }

    [ ScriptExport ]
    public class Color
    {
        private System.Drawing.Color _color;
        
        internal Color( System.Drawing.Color c )
        {
            _color = c;
        }
        
        internal Color( int red, int green, int blue )
        {
            _color = System.Drawing.Color.FromArgb( red, green, blue );
        }

        internal System.Drawing.Color NativeColor
        {
            get { return _color; }
        }

        public override string ToString()
        {
            return _color.ToString();
        }
    }

    [ ScriptExport ]
     public class Pen {
        private System.Drawing.Pen _pen;

        internal Pen(System.Drawing.Pen p) {
            this._pen = p;
        }
        internal Pen(int red, int green, int blue) {
            // The same component rule as Brush applies here: the alpha is 255, and values outside
            // 0 to 255 throw.
            _pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(red, green, blue));
        }

        internal Pen(System.Drawing.Color c) {
            _pen = new System.Drawing.Pen(c);
        }

        internal System.Drawing.Pen NativePen {
            get { return _pen; }
        }
        public override string ToString() {
            // Pens built from components print with A=255, for example Pen[A=255, R=0, G=128,
            // B=0].
            return "Pen[A=" + _pen.Color.A + ", R=" + _pen.Color.R + ", G=" + _pen.Color.G + ", B=" + _pen.Color.B + "]";
        }
     }

    public class Point {
        public float x;
        public float y;
        
        /// <summary>
        /// Copies the x and y fields from a TileHost point, and only code inside the assembly can
        /// make this conversion.
        /// </summary>
        internal Point(TileHost.Point fromPoint) {
            this.x = fromPoint.x;
            this.y = fromPoint.y;
        }

        public Point(float x, float y) {
            this.x = x;
            this.y = y;
        }
    }

    public class Rectangle {
        public float x;
        public float y;
        public float width;
        public float height;

        /// <summary>
        /// No checks are made, so a negative width or height is stored unchanged.
        /// </summary>
        public Rectangle(float x, float y, float width, float height) {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }
}
