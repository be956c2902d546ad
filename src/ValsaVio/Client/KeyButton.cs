/*
 * Lays out a button so its image stays at the button's origin and the button's bounds become the
 * image size. The text is placed inside textBounds, measured from the button's position: centred
 * there when there is an image, at its top-left corner when there is not. Changing textBounds
 * invalidates the layout so the text is moved again.
 */
using System.Drawing;

using GARREREN.LORRILIO.PocketPiccolo;
using ValsaVio.Diagnostics;

namespace ValsaVio.Client
{
    /// <summary>
    /// Summary description for KeyButton.
    /// </summary>
	public class KeyButton : Button
	{
		public KeyButton(ZZBitmap enabledImage, ZZBitmap focusedImage, ZZBitmap disabledImage) 
         : base(ButtonType.simple, enabledImage, focusedImage, disabledImage) 
		{
			contentAlignment=ContentAlignment.imageUnderTextLeft;
		}

		RectangleF _textBounds;
		internal RectangleF textBounds
		{
			get { return _textBounds; }
			set
			{ 
				_textBounds = value; 
				InvalidateLayout();
			}
		}

		
		/// <summary>
		/// Layout button (try to place text and image such that the image
		/// stays fixed)
		/// </summary>
		public override void LayoutChildren()
		{
			float maxW=0, maxH=0;

            if (null != _image)
            {
                _image.X = this.X;
                _image.Y = this.Y;
                maxW = _image.Width > maxW ? _image.Width : maxW;
                maxH = _image.Height > maxH ? _image.Height : maxH;
            }
            
			if (null != _text)
            {
               if (null == _image) 
               {
                  _text.X = X + _textBounds.X;
                  _text.Y = Y + _textBounds.Y;
               }
               else 
               {
                  // Example: textBounds (10, 5, 40, 20) and a 30-by-10 text give X + 10 + 20 - 15
                  // = X + 15 and Y + 5 + 10 - 5 = Y + 10.
                  _text.X = X + _textBounds.X + (_textBounds.Width/2) - (_text.Width/2);
                  _text.Y = Y + _textBounds.Y + (_textBounds.Height/2) - (_text.Height/2);
               }
            }

            if (null != _image)
                SetBounds(X, Y, _image.Width, _image.Height);
		}
	}
}
