/*
 * Provides the shared frame for dialog nodes: a full-size black canvas with a horizontal band,
 * made of a filled box plus one-pixel lines on its top and bottom edges, placed by fractions of
 * the canvas height. Subclasses call InitUI to create the canvas and band before adding their own
 * children. ScreenDimensionsUpdated rebuilds the band for a new size. TopLine and BottomLine give
 * the band edges to subclass layout. Setting Focus tracks the focused drawable and tells it, and
 * the old one, about the change.
 */
using System.Drawing;
using GARREREN.LORRILIO.PocketPiccolo;
using GARREREN.LORRILIO.PocketPiccolo.Activities;
using ValsaVio.Diagnostics;

namespace ValsaVio.Client
{
	internal abstract class DialogNodeBase : PNode, IFocusManager
	{
		/// <summary>
		/// By default the band starts at 20% of the canvas height and spans 47.5% of it.
		/// </summary>
		private const float DEFAULT_PERCENT_TOP = .2F;
		private const float DEFAULT_PERCENT_BOX = .475F;
		
		protected string _name;

		protected Canvas _canvas;
		
		private Path _box;
		
		private Path _upperLine;
		
		private Path _lowerLine;

		private ValsaVioControl _clientControl;
		
		internal ValsaVioControl clientControl { get { return _clientControl; } }
		
        private float _percentTop = DEFAULT_PERCENT_TOP;
		
        private float _percentBox = DEFAULT_PERCENT_BOX;

		protected Drawable _focus;
		
		internal DialogNodeBase(ValsaVioControl clientControl, string name) : base()
		{	
			_clientControl = clientControl;
			_name = name;
		}
		
        internal DialogNodeBase(ValsaVioControl clientControl, string name, float percentTop, float percentBox) : this(clientControl, name)
        {
            _percentTop = percentTop;
            _percentBox = percentBox;
        }
		
		/// <summary>
		/// Requires InitUI to have run. The band paths are removed and rebuilt rather than resized.
		/// With height 320, percentTop .25 and percentBox .55, the box sits at y 80 with height
		/// 176, and the lower line sits at 256.
		/// </summary>
		internal virtual void ScreenDimensionsUpdated()
		{
			_canvas.setBounds(0, 0, clientControl.Width, clientControl.Height);
			
			_canvas.removeChild(_box);
			_canvas.removeChild(_upperLine);
			_canvas.removeChild(_lowerLine);
			
            _box = Path.createRectangle(0, (float)(_percentTop * _canvas.Height), _canvas.Width, (float)(_percentBox * _canvas.Height));
			_box.pen = null;
			_box.Brush = new SolidBrush(Constants.DIALOG_BGND_COLOR);
			
			_upperLine = Path.createRectangle(0, _box.y, _canvas.Width, 1);
			_upperLine.pen = null;
			_upperLine.brush = new WrappedTypes.Brush(Constants.DIALOG_LINE_COLOR);
			
			_lowerLine = Path.createRectangle(0, _box.y + _box.height, _canvas.Width, 1);
			_lowerLine.pen = null;
			_lowerLine.brush = new WrappedTypes.Brush(Constants.DIALOG_LINE_COLOR);
			
			
			_canvas.AddChild(_box);
			_canvas.AddChild(_upperLine);
			_canvas.AddChild(_lowerLine);
			
			// Moving the box back last leaves it furthest behind, the lines just in front of it,
			// and every subclass child in front of all three.
			_lowerLine.moveToBack();
			_upperLine.moveToBack();
			_box.moveToBack();
		}
		
		protected virtual void InitUI()
		{
			_canvas = new Canvas(null, "dialog-" + _name, CanvasType._internal);
			
			_canvas.background = new WrappedTypes.Brush(Constants.COLOR_BLACK);
			_canvas.setBounds(0, 0, clientControl.Width, clientControl.Height);
			
			_box = Path.createRectangle(0, (float)(_percentTop * _canvas.Height), _canvas.Width, (float)(_percentBox * _canvas.Height));
			_box.pen = null;
			_box.Brush = new SolidBrush(Constants.DIALOG_BGND_COLOR);
			
			_upperLine = Path.createRectangle(0, _box.y, _canvas.Width, 1);
			_upperLine.pen = null;
			_upperLine.brush = new WrappedTypes.Brush(Constants.DIALOG_LINE_COLOR);
			
			_lowerLine = Path.createRectangle(0, _box.y + _box.height, _canvas.Width, 1);
			_lowerLine.pen = null;
			_lowerLine.brush = new WrappedTypes.Brush(Constants.DIALOG_LINE_COLOR);
			
			
			_canvas.AddChild(_box);
			_canvas.AddChild(_upperLine);
			_canvas.AddChild(_lowerLine);
			
			_lowerLine.moveToBack();
			_upperLine.moveToBack();
			_box.moveToBack();
			
			AddChild(_canvas);
		}

		internal Canvas Canvas { get { return _canvas; } }
		
		/// <summary>
		/// Equals the box's top edge, because the upper line is created at _box.y.
		/// </summary>
		protected float TopLine { get { return _upperLine.y; } }
		
		protected float BottomLine { get { return _lowerLine.y; } }

		public Drawable Focus
		{
			get { return _focus; }
			set { SetFocus(value); }
		}
		
		private void SetFocus(Drawable newFocus)
		{
			// Assigning the current focus again fires no callbacks. Null is allowed on either
			// side, which simply skips that notification.
			if (_focus == newFocus) return;
			
			Drawable oldFocus = _focus;

			_focus = newFocus;
			
			if (oldFocus != null) oldFocus.OnFocusLost();
			if (newFocus != null) newFocus.OnFocusGained();
		}
	}
}
