/*
 * Keeps a list of points in the path's own coordinates, derives the drawable's bounds from them
 * and, at paint time, maps them into whatever bounds the drawable currently has. Every change to
 * the points goes through _update. _update clears the rectangle and ellipse flags, recomputes
 * bounds through UpdateBoundsFromPath and PathBounds, then repaints and notifies. GetRenderPoints
 * scales and translates the stored points into the current x, y, width and height, clamping them
 * inside. The rectangle and ellipse factories build two-corner paths and set their flag
 * afterwards, so that Paint uses the native shape calls instead of a polygon.
 */
using System.Collections;

using System.Drawing;
using System.Windows.Forms;

using GARREREN.LORRILIO.PocketPiccolo;
using GARREREN.LORRILIO.PocketPiccolo.Util;
using GARREREN.LORRILIO.PocketPiccolo.Events;

using ValsaVio.Common.ScriptingRuntime.ObjectModel;
using ValsaVio.Diagnostics;

using Color = ValsaVio.Client.WrappedTypes.Color;
using Point = ValsaVio.Client.WrappedTypes.Point;
using PointF = GARREREN.LORRILIO.PocketPiccolo.Util.PointF;
using ValsaVio.Runtime.Interop;

namespace ValsaVio.Client
{
	/// <summary>
	/// The Path class provides arbitrary canvas drawing capabilities.
	/// On top of the bounds inherited from the Drawable class, the general
	/// facilities of the path must be initialized and updated before it can
	/// be of any use.  In particular, the path is generated in terms of a
	/// series of lines that can be added one by one using addPoint, or
	/// several at once using addPoints.
	/// </summary>
	[ScriptExport]
	public class Path : Drawable
	{
		/// <summary>
		/// Defaults to a black pen. Because PathBounds adds a pixel of width and height whenever a
		/// pen is present, assigning the pen also recomputes bounds.
		/// </summary>
		private ValsaVio.Client.WrappedTypes.Pen _pen = new ValsaVio.Client.WrappedTypes.Pen(System.Drawing.Color.Black);
		/// <summary>
		/// Holds boxed PocketPiccolo PointF values in path space, never scaled. Scaled copies are
		/// built into RenderPoints for each paint.
		/// </summary>
		private ArrayList _points;

		[ScriptExport]
		public WrappedTypes.Pen pen
		{
			get
			{
				return _pen;
			}
			set
			{
				_pen = value;

				// Setting the pen to or from null changes the size PathBounds reports, so the
				// bounds are refreshed before listeners are notified.
				UpdateBoundsFromPath();

				OnChange();
			}
		}

		[ScriptExport]
		public WrappedTypes.Brush brush
		{
			get
			{
				// Returns a new wrapper around the current native brush on every read.
				return new ValsaVio.Client.WrappedTypes.Brush(Brush);
			}
			set
			{
				// A null value clears the fill, and Paint then skips every fill call.
				Brush = (value == null) ? null : value.NativeBrush;

				OnChange();
			}
		}


		[ScriptExport]
		public void reset()
		{
			// With no points, the bounds become an empty rectangle, or 1 by 1 at the origin when a
			// pen is set.
			_points.Clear();
			_update();
		}

		[ScriptExport]
		public void addPoint(object point)
		{
			// Only TileHost.Point and the wrapped Point are accepted. Any other argument,
			// including null, is ignored and nothing is updated or notified.
			if(point is TileHost.Point)
			{
				TileHost.Point p = point as TileHost.Point;
				_points.Add(new GARREREN.LORRILIO.PocketPiccolo.Util.PointF(p.x, p.y));
				_update();
			}
			else if(point is Point)
			{
				Point p = point as Point;
				_points.Add(new GARREREN.LORRILIO.PocketPiccolo.Util.PointF(p.x, p.y));
				_update();
			}
		}

		[ScriptExport]
		public void addPoints(ScriptArray points)
		{
			// Items of other types are skipped. _update runs once after the whole array, even if
			// nothing was added.
			foreach (object obj in points)
			{
				if (obj is TileHost.Point)
				{
					TileHost.Point p = obj as TileHost.Point;
					_points.Add(new GARREREN.LORRILIO.PocketPiccolo.Util.PointF(p.x, p.y));
				}
				else if (obj is Point)
				{
					Point p = obj as Point;
					_points.Add(new GARREREN.LORRILIO.PocketPiccolo.Util.PointF(p.x, p.y));
				}
			}
			_update();
		}

		private void _update()
		{
			// Clearing these flags means any later change to the points turns a rectangle or
			// ellipse into a general polygon. The factory methods therefore set their flag only
			// after adding points.
			_isRectangle = false;
			_isEllipse = false;
			UpdateBoundsFromPath();
			InvalidatePaint();
			OnChange();
		}

		/// <summary>
		/// These stay true until a script assigns x or y. After that, UpdateBoundsFromPath keeps
		/// the assigned coordinate instead of the path's minimum.
		/// </summary>
		private bool autoX = true;
		private bool autoY = true;
		private bool _closed = false;

		[ScriptExport]
		public bool closed
		{
			get
			{
				return this._closed;
			}
			set
			{
				this._closed = value;
				// Closing only affects drawing, so the bounds are not recomputed here.
				this.InvalidatePaint();
				this.OnChange();
			}
		}

		[ScriptExport]
		public override float x
		{
			get
			{
				return base.x;
			}
			set
			{
				// Pins the horizontal position, so later point changes no longer move the path on
				// this axis.
				autoX = false;
				base.x = value;
			}
		}

		[ScriptExport]
		public override float y
		{
			get
			{
				return base.y;
			}
			set
			{
				autoY = false;
				base.y = value;
			}
		}


		/// <summary>
		/// Created lazily by RenderPoints and reused. GetRenderPoints clears and refills it on each
		/// paint, so its contents are only valid until the next paint.
		/// </summary>
		private ArrayList _renderPoints = null;
		private bool _isEllipse = false;
		private bool _isRectangle = false;

		internal Path()
		{
			this._points = new ArrayList();
			boundsMode = BoundsMode.auto;
		}
		internal ArrayList RenderPoints
		{
			get
			{
				if (_renderPoints == null)
					_renderPoints = new ArrayList();

				return _renderPoints;
			}
		}
		
		internal static Path createRectangle(float x, float y, float width, float height)
		{
			Path r = new Path();
			SetPathToRectangle(r, x, y, width, height);
			return r;
		}

		internal static Path createEllipse(float x, float y, float width, float height)
		{
			Path r = new Path();

			// The corners are inclusive: x=10 and width=20 give corners at 10 and 29, and
			// PathBounds then reports a width of 29-10+1=20, plus one if a pen is set.
			r.addPoint(new Point(x, y));
			r.addPoint(new Point(x + width - 1, y + height - 1));

			// Set after the addPoint calls, because each of those calls clears the flag through
			// _update.
			r._isEllipse = true;
			r.closed = true;

			return r;
		}

		internal static void SetPathToRectangle(Path path, float x, float y, 
											  float width, float height)
		{
			// Clearing first lets an existing path be turned into a rectangle. Any earlier points
			// and flags are discarded.
			path.reset();

			path.addPoint(new Point(x, y));
			path.addPoint(new Point(x + width - 1, y + height - 1));
	
			path._isRectangle = true;

			path.closed = true;
		}

		private void CloseFigure()
		{
			this.closed = true;
		}

		private GARREREN.LORRILIO.PocketPiccolo.Util.PointF[] _resizePoints;

		/// <summary>
		/// Snapshots the points when a resize starts. The stored points stay at these values while
		/// the new size is applied by scaling in GetRenderPoints.
		/// </summary>
		public override void StartResizeBounds()
		{
			_resizePoints =
				(GARREREN.LORRILIO.PocketPiccolo.Util.PointF[])_points.ToArray(typeof(GARREREN.LORRILIO.PocketPiccolo.Util.PointF));
		}
		public override void EndResizeBounds()
		{
			_resizePoints = null;
		}


		/// <summary>
		/// Raised while UpdateBoundsFromPath assigns Bounds, so InternalUpdateBounds returns at
		/// once for that assignment.
		/// </summary>
		bool _updatingBoundsFromPath = false;

		protected override void InternalUpdateBounds(float x, float y, float width, float height)
		{
			if (_updatingBoundsFromPath || _points.Count == 0)
				return;

			// During a resize, the points are restored from the snapshot rather than changed.
			if (_resizePoints != null)
			{
				_points.Clear();
				_points.AddRange(_resizePoints);
			}
		}

		/// <summary>
		/// Gives the inclusive extent of the points. For example, (2,3) and (10,7) give X=2, Y=3,
		/// W=9, H=5, which becomes 10 by 6 with a pen. With no points the result is Empty.
		/// </summary>
		private RectangleF PathBounds
		{
			get
			{
				RectangleF result = RectangleF.Empty;

				if (_points.Count > 0)
				{
					float xMin = ((PointF)_points[0]).X;
					float yMin = ((PointF)_points[0]).Y;
					float xMax = ((PointF)_points[0]).X;
					float yMax = ((PointF)_points[0]).Y;

					foreach (PointF p in _points)
					{
						if (p.X < xMin)
							xMin = p.X;
						if (p.Y < yMin)
							yMin = p.Y;
						if (p.X > xMax)
							xMax = p.X;
						if (p.Y > yMax)
							yMax = p.Y;
					}

					result = new RectangleF(xMin, yMin, xMax - xMin + 1, yMax - yMin + 1);
				}

				if (this.pen != null)
				{
					result.Width += 1;
					result.Height += 1;
				}

				return result;
			}
		}

		private void UpdateBoundsFromPath()
		{
			_updatingBoundsFromPath = true;
			RectangleF b = PathBounds;
			// A pinned axis keeps the position the script assigned.
			if (!autoX) b.X = x;
			if (!autoY) b.Y = y;
			
			// autoHeight keeps the current width, autoWidth keeps the current height, and manual
			// keeps both. In auto mode, both sizes come from the path.
			if (boundsMode == BoundsMode.autoHeight)
				b.Width = width;
			else if (boundsMode == BoundsMode.autoWidth)
				b.Height = height;
			else if (boundsMode == BoundsMode.manual)
			{
				b.Width = width;
				b.Height = height;
			}			
			
			Bounds = b;
			_updatingBoundsFromPath = false;
		}

		/// <summary>
		/// For each axis whose size is held, the scale is the current size over the path size. The
		/// translation maps the path minimum onto x or y. With a path X of 2, a path width of 10, a
		/// width of 20 and x=0, xScale is 2 and xTrans is -4, so a point at 2 lands on 0.
		/// </summary>
		protected ArrayList GetRenderPoints()
		{
			ArrayList renderPoints = RenderPoints;
			renderPoints.Clear();

			RectangleF pathBounds = PathBounds;
			float xScale = 1;
			float yScale = 1;

			if (boundsMode == BoundsMode.autoHeight)
				xScale = width / pathBounds.Width;
			else if (boundsMode == BoundsMode.autoWidth)
				yScale = height / pathBounds.Height;
			else if (boundsMode == BoundsMode.manual)
			{
				xScale = width / pathBounds.Width;
				yScale = height / pathBounds.Height;
			}

			float xTrans = x + xScale * (0 - pathBounds.X);
			float yTrans = y + yScale * (0 - pathBounds.Y);

			// Render points are clamped to the inclusive bounds, so with x=0 and width=20 no point
			// goes past 19.
			float maxX = x + width - 1;
			float maxY = y + height - 1;

			if (_closed && (_isEllipse || _isRectangle))
			{
				float newx = ((PointF)_points[0]).X * xScale + xTrans;
				if (newx > maxX) newx = maxX;
				if (newx < x) newx = x;
				float newy = ((PointF)_points[0]).Y * yScale + yTrans;
				if (newy > maxY) newy = maxY;
				if (newy < y) newy = y;
				renderPoints.Add(new PointF(newx, newy));

				// The far corner is mapped by its outer edge: (X+1)*scale+trans-1. With the
				// numbers above, a corner at 11 gives 12*2-4-1=19, the last pixel, instead of 18.
				newx = (((PointF)_points[1]).X + 1) * xScale + xTrans - 1;
				if (newx > maxX) newx = maxX;
				if (newx < x) newx = x;
				newy = (((PointF)_points[1]).Y + 1) * yScale + yTrans - 1;
				if (newy > maxY) newy = maxY;
				if (newy < y) newy = y;
				renderPoints.Add(new PointF(newx, newy));
			}
			else
			{
				for (int i = 0; i < _points.Count; i++)
				{
					float newx = ((PointF)_points[i]).X * xScale + xTrans;
					if (newx > maxX) newx = maxX;
					if (newx < x) newx = x;
					float newy = ((PointF)_points[i]).Y * yScale + yTrans;
					if (newy > maxY) newy = maxY;
					if (newy < y) newy = y;
					renderPoints.Add(new PointF(newx, newy));
				}
			}
			return renderPoints;
		}

		protected override void Paint(PPaintContext paintContext)
		{
			GARREREN.LORRILIO.PocketPiccolo.Util.Graphics2D g = paintContext.Graphics;

		
			// Rebuilt on every paint, so any change to the bounds shows up without touching the
			// stored points.
			ArrayList renderPoints = GetRenderPoints();

			if (renderPoints.Count > 0)
			{

					if (_isEllipse && _closed)
					{
						// if it's ellipse - we don't want to use polygon function to fake it
						// using an actual ellipse function, far more efficient (useful in Ad)

						PointF upperleft = (PointF)renderPoints[0];
						PointF lowerright = (PointF)renderPoints[1];

						if (Brush != null)
							g.FillEllipse(Brush, upperleft.X, upperleft.Y, lowerright.X - upperleft.X + 1, lowerright.Y - upperleft.Y + 1);

						if (pen != null && pen.NativePen != null)
							g.DrawEllipse(pen.NativePen, upperleft.X, upperleft.Y, lowerright.X - upperleft.X + 1, lowerright.Y - upperleft.Y + 1);
					}
					else if (_isRectangle && _closed)
					{
						PointF upperleft = (PointF)renderPoints[0];
						PointF lowerright = (PointF)renderPoints[1];
							
						if (Brush != null)
							g.FillRectangle(Brush, upperleft.X, upperleft.Y, lowerright.X - upperleft.X + 1, lowerright.Y - upperleft.Y + 1);

						if (pen != null && pen.NativePen != null)
							g.DrawRectangle(pen.NativePen, upperleft.X, upperleft.Y, lowerright.X - upperleft.X + 1, lowerright.Y - upperleft.Y + 1);
					}
					else
					{
					// Open paths are filled as polygons too. Only the outline depends on closed.
					if (Brush != null)
						g.FillPolygon(Brush, (PointF[])renderPoints.ToArray(typeof(PointF)));

					if (_pen != null && _pen.NativePen != null)
					{
						if (_closed)
							g.DrawPolygon(_pen.NativePen, (PointF[])renderPoints.ToArray(typeof(PointF)));
						else
						{
							// An open path is drawn as consecutive segments, so a single point
							// draws nothing.
							for (int i = 0; i < renderPoints.Count - 1; i++)
							{
								g.DrawLine(_pen.NativePen, (PointF)renderPoints[i], (PointF)renderPoints[i + 1]);
							}
						}
					}
				}

                // Keyboard nav code
                if (hasFocus)
                {
                    // Still inside the renderPoints check, so an empty path shows no focus ring.
                    // The ring is four nested rectangles, each inset by one pixel: two drawn with
                    // the black pen, then two with the white pen.
                    int x = (int) X;
                    int y = (int) Y;
                    int width = (int) Width;
                    int height = (int) Height;

                    g.DrawRectangle(FocusRectPen1, x, y, width, height);
                    g.DrawRectangle(FocusRectPen1, x + 1, y + 1, width - 2, height - 2);
                    g.DrawRectangle(FocusRectPen2, x + 2, y + 2, width - 4, height - 4);
                    g.DrawRectangle(FocusRectPen2, x + 3, y + 3, width - 6, height - 6);
                }
			}
		}

        //// For Keyboard Touch    
        private static System.Drawing.Pen FocusRectPen1 = new System.Drawing.Pen(System.Drawing.Color.FromArgb(0, 0, 0));
        /// <summary>
        /// Both pens are static and shared by every Path instance.
        /// </summary>
        private static System.Drawing.Pen FocusRectPen2 = new System.Drawing.Pen(System.Drawing.Color.FromArgb(255, 255, 255));
    }
}
