/*
 * Static helpers shared by the mobile client: logging that routes to a tile when one is given,
 * rectangle maths over the scene-graph node tree, tile-number conversions for a grid of
 * four-quartile zones, and factories that build bar, border and highlight shapes for thumbnail
 * views. Brushes and pens come from process-wide color caches, so every shape drawn in one color
 * shares a single instance. The rest wraps native shell and core-DLL calls: sound, process launch,
 * memory status, mouse capture, the soft input panel and full-screen taskbar state. The taskbar
 * helper keeps one static flag, so its state is per process rather than per form.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections;
using System.Collections.Specialized;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.WindowsMobile.Telephony;
using GARREREN.LORRILIO.PocketPiccolo;
using GARREREN.LORRILIO.PocketPiccolo.Util;

namespace ValsaVio.Client
{	
	public class ClientUtil
	{
		private const int BOX_LINE_WIDTH = 2;
		private const int SHADOW_WIDTH = 2;
		/// <summary>
		/// Win32 PlaySound flags: SND_ASYNC returns before the sound finishes and SND_FILENAME
		/// makes the first argument a file path; their sum, 131073, is the value PlaySound below
		/// passes.
		/// </summary>
		private const int SND_ASYNC = 1;
		private const int SND_FILENAME = 131072;

		/// <summary>
		/// Color-keyed caches filled lazily by GetBrush and GetPen; entries are never removed, so
		/// they grow by one per distinct color requested.
		/// </summary>
		private static ListDictionary _brushes = new ListDictionary();
		private static ListDictionary _pens = new ListDictionary();

		/// <summary>
		/// Mirrors the last state applied by SetTaskbarEnabled and starts true, so a first call
		/// asking to enable does nothing.
		/// </summary>
		private static bool _taskbarEnabled = true;

		[DllImport("coredll.dll", EntryPoint = "PlaySound")]
		static extern bool NativePlaySound(String pszSound, IntPtr hmod, uint fdwSound);

		//FOR THUMBNAILS		
		[DllImport("CoreDll.dll")]
		static extern void GlobalMemoryStatus(ref MEMORYSTATUS lpBuffer);
		/// <summary>
		/// Field order follows the native MEMORYSTATUS layout that GlobalMemoryStatus fills in, so
		/// fields must not be reordered.
		/// </summary>
		internal struct MEMORYSTATUS
		{
			internal uint dwLength;
			internal uint dwMemoryLoad;
			internal uint dwTotalPhys;
			internal uint dwAvailPhys;
			internal uint dwTotalPageFile;
			internal uint dwAvailPageFile;
			internal uint dwTotalVirtual;
			internal uint dwAvailVirtual;
		}
		
		public struct SECURITY_ATTRIBUTES
		{
			public int length;
			public IntPtr lpSecurityDescriptor;
			public bool bInheritHandle;
		}

		[DllImport("coredll.dll")]
		static extern IntPtr GetCapture();
		
		[DllImport("coredll.dll")]
		static extern IntPtr SetCapture(IntPtr hWnd);

		[DllImport("coredll.dll")]
		static extern bool SipShowIM(int dwFlag);
		/// <summary>
		/// Arguments for SipShowIM: one shows the input panel, zero hides it.
		/// </summary>
		const int SIPF_ON = 1;
		const int SIPF_OFF = 0;		

		//shell control constants
		[DllImport("aygshell.dll")]
		static extern bool SHFullScreen(IntPtr hwnd, int state);
		/// <summary>
		/// SHFullScreen state bits; each Show/Hide pair toggles one shell element, and the helpers
		/// below pass one bit per call.
		/// </summary>
		[Flags]
		public enum FullScreenFlags
		{
			ShowTaskbar = 0x01,
			HideTaskbar = 0x02,
			ShowSipButton = 0x04,
			HideSipButton = 0x08,
			ShowStartIcon = 0x10,
			HideStartIcon = 0x20
		}

		[DllImport("coredll.dll")]
		static extern IntPtr MoveWindow(IntPtr hwnd, int x, int y, int w, int l, int repaint);

		#region ERROR LOGGING
		/// <summary>
		/// Sends the message to the tile's own error log when a tile is given; with no tile it goes
		/// to the global log with a fixed prefix.
		/// </summary>
		internal static void LogError(Tile tile, string tileError)
		{
			
			if(tile != null)
				tile.LogTileError(tileError);
			else
			{
				ValsaVio.Diagnostics.LOG.INFO("Drawable error: " + tileError);
			}
		}

		/// <summary>
		/// Same routing as LogError; the global fallback includes the full exception text and the
		/// name of the code that raised it.
		/// </summary>
		internal static void LogException(Tile tile, Exception e, string exceptionSource)
		{
			
			if(tile != null)
				tile.LogTileException(e,exceptionSource);
			else
			{
				ValsaVio.Diagnostics.LOG.INFO("Drawable exception in " + exceptionSource + ": " + e.ToString());
			}
		}
		#endregion

		#region ANIMATION
		/// <summary>
		/// A float pair nested in this class; inside ClientUtil the name PointF resolves to it
		/// rather than to System.Drawing.PointF, so RectangleContainsPoint takes this type.
		/// </summary>
		public struct PointF
		{
			public float X;
			public float Y;
			public PointF(float x, float y)
			{
				X = x;
				Y = y;
			}
		}
		#endregion

		#region PANNEL UTILS
		public delegate void MethodInvoker();
		#endregion

		#region GEOMETRIC EXT. UTILS
		/// <summary>
		/// Transforms point from local coordinate system to ancestor's coordinate
		/// system by walking up hierarchy.
		/// </summary>
		public static RectangleF LocalToAncestor(PNode ancestor, PNode node, RectangleF rect)
		{
			// Each step maps rect into the parent's space and moves up one level; if ancestor is
			// not on the parent chain the loop runs to the root and returns root coordinates, and
			// if node is the ancestor rect is returned unchanged.
			while(node != null && node != ancestor)
			{
				rect = node.LocalToParent(rect);
				node = node.Parent;
			}
			return rect;
		}

		/// <summary>
		/// Determines whether a rectangle contains a given point or not
		/// </summary>
		public static bool RectangleContainsPoint(System.Drawing.RectangleF rect, PointF point)
		{  
			// All four comparisons are inclusive, so a point on an edge or corner counts as
			// inside.
			if(point.X >= rect.Left && point.X <= rect.Right && point.Y >= rect.Top && point.Y <= rect.Bottom)
				return true;
			else
				return false;
		}

		/// <summary>
		/// Determines whether a rectangle1 contains rectangle2 or not...
		/// rect1.Contains(rect2) returns true, only when rect1 == rect2
		/// </summary>
		public static bool RectangleContainsRectangle(System.Drawing.RectangleF rect1, System.Drawing.RectangleF rect2)
		{
			// Tests the four corners of rect2 against rect1 with inclusive edges, so a rectangle
			// lying flush against rect1's border still counts as contained.
			return( RectangleContainsPoint(rect1, new PointF(rect2.Left, rect2.Top)) &&
				RectangleContainsPoint(rect1, new PointF(rect2.Right, rect2.Top)) &&
				RectangleContainsPoint(rect1, new PointF(rect2.Left, rect2.Bottom)) &&
				RectangleContainsPoint(rect1, new PointF(rect2.Right, rect2.Bottom)));
		}

		public static bool RectanglesIntersect(System.Drawing.RectangleF rect1, System.Drawing.RectangleF rect2)
		{
			// Inclusive comparisons mean rectangles that only touch count as intersecting, e.g.
			// (0,0,10,10) and (10,0,5,5).
			return (rect1.Right >= rect2.Left && rect1.Left <= rect2.Right && rect1.Bottom >= rect2.Top && rect1.Top <= rect2.Bottom);
		}


		public static System.Drawing.RectangleF IntersectionOfRectangles(System.Drawing.RectangleF rect1, System.Drawing.RectangleF rect2)
		{
			System.Drawing.RectangleF intersectRect = new System.Drawing.RectangleF();
			// Stays Empty when the rectangles do not meet; callers can test for that.
			intersectRect = System.Drawing.RectangleF.Empty;

			if(RectanglesIntersect(rect1, rect2))
			{
				// The overlap is bounded by the larger left and top and the smaller right and
				// bottom; for touching rectangles such as (0,0,10,10) and (10,0,5,5) this gives
				// left 10 and right 10, a zero-width result.
				float leftmost = (float)Math.Max(rect1.Left,rect2.Left);
				float rightmost = (float)Math.Min(rect1.Right, rect2.Right);
				float top = (float)Math.Max(rect1.Top, rect2.Top);
				float bottom = (float)Math.Min(rect1.Bottom, rect2.Bottom);

				intersectRect = new System.Drawing.RectangleF(leftmost, top, (rightmost- leftmost), (bottom - top));
			}

			return intersectRect;
		}
		#endregion

		#region MISC UTILS
		public static SizeF MeasureString(string text, Font f)
		{
			SizeF measuredSize = new SizeF();
			try
			{
				// A throwaway 1x1 bitmap supplies a Graphics object, since measuring text needs
				// one but no drawing surface is involved.
				Graphics graphics = Graphics.FromImage((System.Drawing.Image)new Bitmap(1, 1));
				measuredSize = graphics.MeasureString(text, f);
				graphics.Dispose();
				graphics = null;
				
			}
			catch (Exception e)
			{
				// On any failure the error and inputs are logged and an all-zero size is returned
				// instead of throwing.
				ValsaVio.Diagnostics.LOG.INFO(e, "Trying to call graphics.MeasureString on s=" + text + ", f=" + f);
				measuredSize = new SizeF();
			}
			return measuredSize;
		}

		public static void SetMatrixToBounds(PNode node, float x, float y, float width, float height) 
		{
			PMatrix matrix = new PMatrix();
			// The smaller of the two ratios is used so the node fits inside the target box with
			// its aspect ratio kept; node width and height must be nonzero for the ratios to be
			// finite.
			float sx = width / node.Width;
			float sy = height / node.Height;
			float s = (sx  < sy) ? sx : sy;
			matrix.ScaleBy(s);
			// The offsets move the scaled node origin onto (x, y); e.g. a node at X 10 scaled by
			// 0.5 gets OffsetX = x - 5.
			matrix.OffsetX = x - node.X*s;
			matrix.OffsetY = y - node.Y*s;
			node.Matrix = matrix;
		}

		public static void SetVisibleAndPickable(PNode node, bool visibleAndPickable)
		{
			// Visibility and both pick flags are set together so a hidden node also stops taking
			// input for itself and its children.
			node.Visible = visibleAndPickable;
			node.Pickable = visibleAndPickable;
			node.ChildrenPickable = visibleAndPickable;
		}
		#endregion

		#region COMMON CONSTANTS AND FUNCTIONS
		public static void GetPosFromTileNum(ValsaVioControl clientControl, int tileNum, out int zoneNum, out int quartile)
		{
			// Tiles are numbered from 1 row by row across a grid that is totalCols tiles wide;
			// each zone is a 2x2 block of tiles. With cols 2, tile 6 lies in tile row 1: zoneRow
			// 1, zoneNum 1 + 0 + (5 % 4) / 2 = 1, and tile row 1 is odd so quartile = 1 + 1 + 2 =
			// 4, the lower-right quartile of zone 1.
			int cols = clientControl.ZoomSpaceZoneCols;
			int totalCols = cols * 2;
			int zoneRow = 1 + ((tileNum-1) / totalCols) / 2;
			zoneNum = 1 + cols * (zoneRow-1) + ((tileNum-1) % totalCols) / 2;
		
			// Even tile rows hold the upper quartiles (1 left, 2 right) of their zones; odd tile
			// rows hold the lower ones (3 and 4).
			if ((((tileNum-1) / totalCols) % 2) == 0)
				quartile =1+((tileNum-1) % totalCols) % 2; //1 or 2
			else
				quartile = 1+((tileNum-1) % totalCols) % 2 + 2; //3 or 4	
			
		} //GetPosFromTileNum


		public static void GetPosFromTileNum(ValsaVioControl clientControl, int tileNum, out string position)
		{
			// Row letters come from this table, so the grid may have at most six tile rows for a
			// lookup to succeed.
			string[] alphabet = new string[] { "a", "b", "c", "d", "e", "f" };

			int cols = clientControl.ZoomSpaceZoneCols;
			int totalCols = cols * 2;
			ValsaVio.Diagnostics.CONSTRAINT.ENSURE(alphabet.Length >= totalCols, "Not enough row names defined for " + totalCols + " rows");

			// Produces a letter for the tile row and a 1-based column; with cols 2, tile 6 gives
			// row 1 and column 2, i.e. "b2".
			int row = (tileNum-1) / totalCols;
			int col = ((tileNum-1) % totalCols) + 1;
			position =  alphabet[row] + col;
		} 
		
		/// <summary>
		/// Inverse of GetPosFromTileNum. With cols 2: zone 3 quartile 1 gives row 1, so 1*4 + 4 + 1
		/// = 9; zone 1 quartile 4 gives 0 + 0 + 4 = 4, and the lower-quartile adjustment adds
		/// totalCols - 2 = 2 to reach tile 6.
		/// </summary>
		public static int GetTileNumFromPos(ValsaVioControl clientControl, int zoneNum, int quartile)
		{
			int tileNum;

			int cols = clientControl.ZoomSpaceZoneCols;
			int totalCols = cols * 2;
			int row = (zoneNum-1) / cols;
			tileNum = row * (totalCols) + ((zoneNum - 1) * 2) + quartile;
			// Lower quartiles sit one tile row further down, and quartiles 3 and 4 already exceed
			// 1 and 2 by two, hence the extra totalCols - 2.
			if(quartile >= 3)
				tileNum+= totalCols-2;
			return tileNum;

		}
		
		
		/// <summary>
		/// Converts a row/column tile number to a zone-major index in which each zone owns four
		/// consecutive numbers; with cols 2, tile 6 (zone 1, quartile 4) gives 4 and tile 3 (zone
		/// 2, quartile 1) gives 5.
		/// </summary>
		public static int GetZQfromRC(ValsaVioControl clientControl, int rcPos)
		{
			int zoneNum;
			int quartile;

			GetPosFromTileNum(clientControl, rcPos, out zoneNum, out quartile);
			int zq = (zoneNum-1)*4 + quartile;
			return zq;
		}

		/// <summary>
		/// Returns the cached brush for the color, creating and storing one on first use; every
		/// caller gets the same instance, so changing or disposing it affects all shapes that use
		/// it.
		/// </summary>
		private static System.Drawing.Brush GetBrush(Color color)
		{
			System.Drawing.Brush newBrush;
			if(_brushes.Contains(color))
				newBrush = _brushes[color] as System.Drawing.Brush;
			else
			{
				newBrush = new System.Drawing.SolidBrush(color);
				_brushes.Add(color, newBrush);
			}
			return newBrush;
			
		}

		/// <summary>
		/// Same per-color caching as GetBrush, for the wrapped pen type.
		/// </summary>
		private static ValsaVio.Client.WrappedTypes.Pen GetPen(Color color)
		{
			ValsaVio.Client.WrappedTypes.Pen  newPen;
			if(_pens.Contains(color))
				newPen = _pens[color] as ValsaVio.Client.WrappedTypes.Pen;
			else
			{
				newPen = new ValsaVio.Client.WrappedTypes.Pen(color);
				_pens.Add(color, newPen);
			}
			return newPen;
			
		}
		
		/// <summary>
		/// Computes the top-left of a thumbnail image from its tile number: the quartile picks the
		/// slot inside a zone, the zone adds the width or height of zoom-space node 1 plus the
		/// centre gap. Resolutions without a case leave x at 1 and y at 1 + vOffset.
		/// </summary>
		public static void GetThumbImagePos(int tileNum, float vOffset, ValsaVioControl clientControl, out float x, out float y)
		{
			PointF pointF = new PointF(0, 0);
			x = 1;
			y = 1 + vOffset;
			int zoneNum;
			int quartile;
			float Width = clientControl.ThumbCanvasWidth;
			float Height = clientControl.ThumbCanvasHeight;
			float BorderSpacingStatusBar = 16;
			GetPosFromTileNum(clientControl, tileNum, out zoneNum, out quartile);
			switch (clientControl.ScreenResolution)
			{
				case ValsaVioControl.ScreenResolutions.SR240x240:
					// The quartile test assigns rather than adds, so right-hand slots start at
					// Width + 3 + HGap and not at 1 + Width + 3 + HGap.
					if (quartile == 2 || quartile == 4) x = Width + 3 + clientControl.ZoomSpaceHGap;
					if (quartile == 3 || quartile == 4) y = Height + 3 + clientControl.ZoomSpaceVGap + vOffset;
					if (zoneNum == 2 || zoneNum == 4) x = x + (clientControl.GetZoomSpaceNode(1).Width + clientControl.ZoomspaceCenterHGap);
					if (zoneNum == 3 || zoneNum == 4) y = y + (clientControl.GetZoomSpaceNode(1).Height + clientControl.ZoomspaceCenterVGap);
					break;
				
				case ValsaVioControl.ScreenResolutions.SR240x320:
					if (quartile == 2 || quartile == 4) x = Width + 3 + clientControl.ZoomSpaceHGap;
					// In portrait 240x320 each thumbnail has a 16-pixel bar beneath it, so lower
					// slots move down by two bar heights in addition to the thumbnail height.
					if (quartile == 3 || quartile == 4) y = Height + 3 + BorderSpacingStatusBar*2 + clientControl.ZoomSpaceVGap + vOffset;
					if (zoneNum == 2 || zoneNum == 4) x = x + (clientControl.GetZoomSpaceNode(1).Width + clientControl.ZoomspaceCenterHGap);
					if (zoneNum == 3 || zoneNum == 4) y = y + (clientControl.GetZoomSpaceNode(1).Height + clientControl.ZoomspaceCenterVGap);
					break;

				case ValsaVioControl.ScreenResolutions.SR320x240:
					// In landscape 320x240 the bars sit beside the thumbnails, so the two bar
					// widths are added horizontally instead.
					if (quartile == 2 || quartile == 4) x = Width + 3 + BorderSpacingStatusBar*2 + clientControl.ZoomSpaceHGap;
					if (quartile == 3 || quartile == 4) y = Height + 3 + clientControl.ZoomSpaceVGap + vOffset;
					if (zoneNum == 2 || zoneNum == 4) x = x + (clientControl.GetZoomSpaceNode(1).Width + clientControl.ZoomspaceCenterHGap);
					if (zoneNum == 3 || zoneNum == 4) y = y + (clientControl.GetZoomSpaceNode(1).Height + clientControl.ZoomspaceCenterVGap);
					// Applied after the zone shift, so every thumbnail at this resolution moves 8
					// pixels right.
					x += 8;
					break;
			} //switch
		}



		/// <summary>
		/// Adds one filled 16-pixel bar for each of the zone's four thumbnail slots: below each
		/// slot in portrait, to the right of each slot in landscape; other resolutions add nothing.
		/// </summary>
		public static void AddThumbGridBars(PNode node, int zone, float hOffset, float vOffset, ValsaVioControl clientControl)
		{
			float Width = clientControl.ThumbCanvasWidth;
			float Height = clientControl.ThumbCanvasHeight;
			float BorderSpacingStatusBar = 16;
			float x = hOffset;
			float y = vOffset;
			System.Drawing.Brush whiteBrush = GetBrush(Constants.ZOOMSPACE_BAR_COLOR);
			// Zones 2 and 4 are the right-hand zones and 3 and 4 the lower ones, matching the zone
			// layout used by GetThumbImagePos.
			if(zone == 2 || zone == 4) x = (float)clientControl.GetZoomSpaceNode(1).Width + clientControl.ZoomspaceCenterHGap + hOffset; 
			if(zone == 3 || zone == 4) y = (float)clientControl.GetZoomSpaceNode(1).Height + clientControl.ZoomspaceCenterVGap + vOffset;
			switch (clientControl.ScreenResolution)
			{
				case ValsaVioControl.ScreenResolutions.SR240x320:
					// Bars get the cached bar brush and no pen, so only the fill is drawn, and
					// they are not pickable so taps reach the thumbnails.
					Path horizPath1 = Path.createRectangle(x + 1, y + 1 + Height, Width, BorderSpacingStatusBar);
					horizPath1.Pickable = (false);
					horizPath1.Brush = (whiteBrush);
					horizPath1.pen = (null);
					node.AddChild(horizPath1);

					Path horizPath2 = Path.createRectangle(x + Width + 3 + clientControl.ZoomSpaceHGap, y + 1 + Height, Width, BorderSpacingStatusBar);     
					horizPath2.Pickable = (false);
					horizPath2.Brush = (whiteBrush);
					horizPath2.pen = (null);
					node.AddChild(horizPath2);
			
					Path horizPath3 = Path.createRectangle(x + 1, y + Height + 3 + BorderSpacingStatusBar + clientControl.ZoomSpaceVGap, Width, BorderSpacingStatusBar);
					horizPath3.Pickable = (false);
					horizPath3.Brush = (whiteBrush);
					horizPath3.pen = (null);
					node.AddChild(horizPath3);

					Path horizPath4 = Path.createRectangle(x + Width + 3 + clientControl.ZoomSpaceHGap, y + Height + 3 + BorderSpacingStatusBar + clientControl.ZoomSpaceVGap, Width, BorderSpacingStatusBar);
					horizPath4.Pickable = (false);
					horizPath4.Brush = (whiteBrush);
					horizPath4.pen = (null);
					node.AddChild(horizPath4);
					break;

				case ValsaVioControl.ScreenResolutions.SR320x240:
					// Landscape bars are 16 wide and a thumbnail tall, placed just right of each
					// thumbnail.
					Path vertPath1 = Path.createRectangle(x + 1 + Width, y + 1, BorderSpacingStatusBar, Height);
					vertPath1.Pickable = (false);
					vertPath1.Brush = (whiteBrush);
					vertPath1.pen = (null);
					node.AddChild(vertPath1);

					Path vertPath2 = Path.createRectangle(x + Width + 3 + clientControl.ZoomSpaceHGap + BorderSpacingStatusBar, y + 1, BorderSpacingStatusBar, Height);     
					vertPath2.Pickable = (false);
					vertPath2.Brush = (whiteBrush);
					vertPath2.pen = (null);
					node.AddChild(vertPath2);
			
					Path vertPath3 = Path.createRectangle(x + 1 + Width, y + Height + 3 + clientControl.ZoomSpaceVGap, BorderSpacingStatusBar, Height);
					vertPath3.Pickable = (false);
					vertPath3.Brush = (whiteBrush);
					vertPath3.pen = (null);
					node.AddChild(vertPath3);

					Path vertPath4 = Path.createRectangle(x + Width + 3 + clientControl.ZoomSpaceHGap + BorderSpacingStatusBar, y + Height + 3 + clientControl.ZoomSpaceVGap, BorderSpacingStatusBar, Height);
					vertPath4.Pickable = (false);
					vertPath4.Brush = (whiteBrush);
					vertPath4.pen = (null);
					node.AddChild(vertPath4);
					break;
			}
		}

		/// <summary>
		/// Adds four unfilled, non-pickable outlines, each enclosing one thumbnail together with
		/// its status bar, offset by zone the same way as AddThumbGridBars.
		/// </summary>
		public static void AddThumbGridBorders(PNode node, int zone, float hOffset, float vOffset, ValsaVioControl clientControl)
		{
			float Width = clientControl.ThumbCanvasWidth;
			float Height = clientControl.ThumbCanvasHeight;
			float BorderSpacingStatusBar = 16;
			float x = hOffset;
			float y = vOffset;
			ValsaVio.Client.WrappedTypes.Pen outerBorderPen = GetPen(Constants.ZOOMSPACE_TILE_BORDER_COLOR);
			if(zone == 2 || zone == 4) x = (float)clientControl.GetZoomSpaceNode(1).Width + clientControl.ZoomspaceCenterHGap + hOffset;
			if(zone == 3 || zone == 4) y = (float)clientControl.GetZoomSpaceNode(1).Height + clientControl.ZoomspaceCenterVGap + vOffset;
			switch (clientControl.ScreenResolution)
			{
				case ValsaVioControl.ScreenResolutions.SR240x320:
					// The extra 1 in width and height makes the outline surround the thumbnail and
					// bar rather than overlap their last pixel.
					Path path1 = Path.createRectangle(x, y, Width + 1, Height + BorderSpacingStatusBar + 1);
					path1.Pickable = (false);
					path1.Brush = (null);
					path1.pen = (outerBorderPen);
					node.AddChild(path1);

					Path path2 = Path.createRectangle(x + 2 + Width + clientControl.ZoomSpaceHGap, y, Width + 1,  Height + BorderSpacingStatusBar + 1);
					path2.Pickable = (false);
					path2.Brush = (null);
					path2.pen = (outerBorderPen);
					node.AddChild(path2);
			
					Path path3 = Path.createRectangle(x, y + 2 + Height + BorderSpacingStatusBar + clientControl.ZoomSpaceVGap, Width + 1, Height + BorderSpacingStatusBar + 1);
					path3.Pickable = (false);
					path3.Brush = (null);
					path3.pen = (outerBorderPen);
					node.AddChild(path3);

					Path path4 = Path.createRectangle(x + 2 + Width + clientControl.ZoomSpaceHGap, y + 2 + Height + BorderSpacingStatusBar + clientControl.ZoomSpaceVGap, Width + 1,  Height + BorderSpacingStatusBar + 1);
					path4.Pickable = (false);
					path4.Brush = (null);
					path4.pen = (outerBorderPen);
					node.AddChild(path4);
					break;

				case ValsaVioControl.ScreenResolutions.SR320x240:
					Path path5 = Path.createRectangle(x, y, Width + BorderSpacingStatusBar + 1, Height + 1);
					path5.Pickable = (false);
					path5.Brush = (null);
					path5.pen = (outerBorderPen);
					node.AddChild(path5);

					Path path6 = Path.createRectangle(x + 2 + Width + BorderSpacingStatusBar + clientControl.ZoomSpaceHGap, y, Width + BorderSpacingStatusBar + 1, Height + 1);
					path6.Pickable = (false);
					path6.Brush = (null);
					path6.pen = (outerBorderPen);
					node.AddChild(path6);
			
					Path path7 = Path.createRectangle(x, y + 2 + Height + clientControl.ZoomSpaceVGap, Width + BorderSpacingStatusBar + 1, Height + 1);
					path7.Pickable = (false);
					path7.Brush = (null);
					path7.pen = (outerBorderPen);
					node.AddChild(path7);

					Path path8 = Path.createRectangle(x + 2 + Width + BorderSpacingStatusBar + clientControl.ZoomSpaceHGap, y + 2 + Height + clientControl.ZoomSpaceVGap, Width + BorderSpacingStatusBar + 1, Height + 1);
					path8.Pickable = (false);
					path8.Brush = (null);
					path8.pen = (outerBorderPen);
					node.AddChild(path8);
					break;
			}
		}
	

		/// <summary>
		/// Builds a layered highlight outward from rect: inner box, shadow with white top and left
		/// bars, outer box, then grey shadow. rect is passed by reference and grown by each helper,
		/// so every layer lands outside the previous one; with thickness 2 this yields 2 + 8 + 2 +
		/// 4 = 16 paths.
		/// </summary>
		internal static Path[] CreateThumbnailHighlight(RectangleF rect, Color outerBoxColor)
		{
			ArrayList pathsArray = new ArrayList();
			int boxThickness = 2;

			// add inner box.
			Path[] paths = AddRect(ref rect, Constants.ZERO_MENU_BOX_GREEN3, boxThickness);
			pathsArray.AddRange(paths);
	
			// add green shadow bar
			paths = AddRectShadow(ref rect, 0, Constants.ZERO_MENU_BAR_GREEN3, boxThickness, true);
			pathsArray.AddRange(paths);

			// add outer box
			paths = AddRect(ref rect, outerBoxColor, boxThickness);
			pathsArray.AddRange(paths);

			// add grey shadow
			paths = AddRectShadow(ref rect, 1, Constants.ZERO_MENU_SHADOW_GREY3, boxThickness, false);
			pathsArray.AddRange(paths);

			Path[] loPaths = (Path[])pathsArray.ToArray(typeof(Path));
			return loPaths;
		}

		/// <summary>
		/// A black box of two rings, then a highlight-colored box of two rings around it, since
		/// AddRect grows rect between the calls.
		/// </summary>
		internal static Path[] CreateGridHighlight(RectangleF rect)
		{
			ArrayList pathsArray = new ArrayList();
			int boxThickness = 2;
			
			// add black outer box.
			Path[] paths = AddRect(ref rect, Constants.COLOR_BLACK, boxThickness);
			pathsArray.AddRange(paths);

			// add inner grid highlight box
			paths = AddRect(ref rect, Constants.ZERO_MENU_GRID_HIGHLIGHT, boxThickness);
			pathsArray.AddRange(paths);
			
			Path[] loPaths = (Path[])pathsArray.ToArray(typeof(Path));
			return loPaths;
			
		}
		
		/// <summary>
		/// Draws thickness concentric outlines, growing rect by one pixel per side after each; e.g.
		/// rect (10,10,20,20) with thickness 2 draws (10,10,20,20) and (9,9,22,22) and leaves rect
		/// at (8,8,24,24) for the caller's next layer.
		/// </summary>
		private static Path[] AddRect(ref RectangleF rect, Color color, int thickness)
		{
			ValsaVio.Client.WrappedTypes.Pen pen = GetPen(color);
			int pathsArrayIndex = 0;
			Path[] pathsArray = new Path[thickness];

			for (int i = 0; i < thickness; i++)
			{
				pathsArray[pathsArrayIndex] = Path.createRectangle(rect.X, rect.Y, rect.Width, rect.Height);
				pathsArray[pathsArrayIndex].pen = (pen);
				pathsArrayIndex++;
				rect = InflateRect(rect);
			}
			
			return pathsArray;

		}

		/// <summary>
		/// Draws a bottom and right shadow line per ring, and with addWhiteTopBar also top and left
		/// white lines, growing rect by a pixel per side after each ring; the array holds two or
		/// four paths per ring to match.
		/// </summary>
		private static Path[] AddRectShadow(ref RectangleF rect, int inset, Color color, int thickness, bool addWhiteTopBar)
		{
			// These starting points only apply without the white bars: the shadow lines then start
			// inset + 1 pixels in from the original corner on every ring, leaving a gap at the
			// top-left.
			float startLineTopX = rect.X + inset + 1;
			float startLineTopY = rect.Y + inset + 1;
			float lineLeftX;
			float lineLeftY;
			float rectWidth;
			float rectHeight;
			
			ValsaVio.Client.WrappedTypes.Pen pen = GetPen(color);
			int pathsArrayIndex = 0;


			int pathsArraySize = 2 * thickness;
			if (addWhiteTopBar)
				pathsArraySize += 2 * thickness;
			
			Path[] pathsArray = new Path[pathsArraySize];

			for (int i = 0; i < thickness; i++)
			{
				if (addWhiteTopBar)
				{
					// With the white bars, the shadow lines start at the current ring's corner so
					// they meet the white lines.
					startLineTopX = lineLeftX = rect.X;
					startLineTopY = lineLeftY = rect.Y;
				}
				else
				{
					lineLeftX = rect.X;
					lineLeftY = rect.Y;
				}
				rectWidth = rect.Width;
				rectHeight = rect.Height;


				// grey bottom line
				Path path = new Path();
				path.addPoint(new ValsaVio.Client.WrappedTypes.Point(startLineTopX, lineLeftY + rectHeight));
				path.addPoint(new ValsaVio.Client.WrappedTypes.Point(lineLeftX + rectWidth, lineLeftY + rectHeight));
				path.pen = (pen);
				pathsArray[pathsArrayIndex++] = path;

				// grey right side
				path = new Path();
				path.addPoint(new ValsaVio.Client.WrappedTypes.Point(lineLeftX + rectWidth, startLineTopY));
				path.addPoint(new ValsaVio.Client.WrappedTypes.Point(lineLeftX + rectWidth, lineLeftY + rectHeight));
				path.pen = (pen);
				pathsArray[pathsArrayIndex++] = path;


				if (addWhiteTopBar)
				{
					// white top bar
					path = new Path();
					path.addPoint(new ValsaVio.Client.WrappedTypes.Point(lineLeftX + 1, lineLeftY));
					path.addPoint(new ValsaVio.Client.WrappedTypes.Point(lineLeftX + rectWidth, startLineTopY));
					// White lines use the cached white pen, shared with every other white shape.
					path.pen = (GetPen(Constants.COLOR_WHITE));
					pathsArray[pathsArrayIndex++] = path;

					// white left bar
					path = new Path();
					path.addPoint(new ValsaVio.Client.WrappedTypes.Point(lineLeftX, lineLeftY));
					path.addPoint(new ValsaVio.Client.WrappedTypes.Point(lineLeftX, lineLeftY + rectHeight));
					path.pen = (GetPen(Constants.COLOR_WHITE));
					pathsArray[pathsArrayIndex++] = path;
				}


				rect = InflateRect(rect);
			}

			return pathsArray;
		}

		/// <summary>
		/// Works on a copy of the struct and returns it; e.g. (10,10,20,20) becomes (9,9,22,22),
		/// one pixel larger on each side.
		/// </summary>
		private static RectangleF InflateRect(RectangleF rect)
		{
			rect.X = rect.X - 1;
			rect.Y = rect.Y - 1;
			rect.Width = rect.Width + 2;
			rect.Height = rect.Height + 2;
			return rect;
		}

		//assume colorSTring is in the form of "R G B", where r g b are numbers
		public static Color  ConvertRGBStringToColor(string colorString)
		{
			string proto = colorString;
			Color c;
			// Splitting on single spaces means "255 128 0" parses, but doubled spaces give empty
			// parts that make Int32.Parse throw, fewer than three parts throw on indexing, and
			// values outside 0-255 make Color.FromArgb throw.
			string [] parsed = proto.Split(' ');
			int r = Int32.Parse(parsed[0]);
			int g = Int32.Parse(parsed[1]);
			int b = Int32.Parse(parsed[2]);
			c = Color.FromArgb(r, g, b);
			return c;
		}
		#endregion

		#region EXTERNAL APP LAUNCHER
		/// <summary>
		/// Use the native app to do the launching
		/// </summary>
		internal static void LaunchBrowser(string url)
		{
			// Goes through redirection by default.
			LaunchBrowser(url, true);
		}

		internal static void LaunchBrowser(string url, bool redirect)
		{
			string newUrl = url;
			if (redirect)
			{
				// The URL is first rewritten by the network layer unless the caller asks for it to
				// be used as given.
				newUrl = Network.Network.GetRedirectedURL(url);
			}
			RunProcess("iexplore.exe", newUrl);
		}

		internal static bool RunProcess(string process, string args)
		{
			ValsaVio.NativeMethods.PROCESS_INFORMATION piProc = new ValsaVio.NativeMethods.PROCESS_INFORMATION();
			// Starts the process by executable name with default flags; the returned process
			// information is discarded and only CreateProcess's success flag is passed back.
			return ValsaVio.NativeMethods.CreateProcess(process, args, IntPtr.Zero, IntPtr.Zero, 0, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out piProc);
		}

		internal static void PlaySound(IStorageNode sound)
		{
			// The node must be a StorageNode so the store can map it to the path of its data file,
			// which is then played.
			StorageNode node = sound as StorageNode;
			string path = ClientStore.Store._GetNodeDataPath(Storage.GetNonVolatileReferenceFromNode(node));
			// The flag value is SND_ASYNC plus SND_FILENAME, so playback starts from the file path
			// and this call returns at once.
			NativePlaySound(path, IntPtr.Zero, 131073);
		}

		internal static void DialPhone(string number)
		{
			// open the phone and initiate a call.
			Phone p = new Phone();
			// Hands the number to the device phone application to start a call.
			p.Talk(number);
		}
		#endregion

		#region THUMBNAIL HELPER
		internal static int AvailPhysicalMemory
		{
			get
			{
				MEMORYSTATUS lpBuffer = new MEMORYSTATUS();

				GlobalMemoryStatus(ref lpBuffer);

				// The unsigned count is converted through its string form, so a value above
				// int.MaxValue (2,147,483,647) makes int.Parse throw an OverflowException.
				return int.Parse(lpBuffer.dwAvailPhys.ToString());
			}
		}

		internal static int TotalPhysicalMemory
		{
			get
			{
				MEMORYSTATUS lpBuffer = new MEMORYSTATUS();

				GlobalMemoryStatus(ref lpBuffer);

				// Same conversion and overflow limit as AvailPhysicalMemory.
				return int.Parse(lpBuffer.dwTotalPhys.ToString());
			}
		}

		/// <summary>
		/// Queued work item that renders a node's cached representation at a given scale when the
		/// task runs.
		/// </summary>
		internal class CacheRepresentationTask : UIWorkTask
		{
			private PNode _node;
			private float _scale;

			internal CacheRepresentationTask(int priority, PNode node, float scale, string name) : base(priority)
			{
				_node = node;
				_scale = scale;
				Name = name;
			}

			public override void DoTask()
			{
				// The node is made visible and pickable while caching so it renders, then
				// visibility is put back; the pick flags end up matching the earlier visibility
				// rather than their own earlier values.
				bool wasVisible = _node.Visible;
				ClientUtil.SetVisibleAndPickable(_node, true);
				_node.CacheRepresentation(_scale);
				ClientUtil.SetVisibleAndPickable(_node, wasVisible);
			}
		}
		#endregion

		#region SIP CODE

		public static IntPtr GetHWnd(System.Windows.Forms.Control c)
		{	
			// Reads the native window handle by briefly giving the control mouse capture: the
			// current capture owner is saved first, the control's handle is read while it holds
			// capture, and the saved owner gets capture back.
			IntPtr realCapture = GetCapture();
			c.Capture = true;
			IntPtr hWnd = GetCapture();
			c.Capture = false;
			SetCapture(realCapture);
			return hWnd;
		}
		
		public static bool HardwareKeyboardAvailable
		{
			get
			{
				/*
				HKEY_CURRENT_USER\Software\Microsoft\Shell
				DWORD HasKeyboard
				Value is 1 if the user has the flip or slide keyboard. Zero if not.
				*/

				string hasKeyboard = null;
				// A missing value leaves hasKeyboard null; only the exact string "1" counts as a
				// keyboard being present.
				Registry.GetStringValue (Registry.HKCU, "Software\\Microsoft\\Shell","HasKeyboard", ref hasKeyboard);
				if (hasKeyboard != null && hasKeyboard.Equals ("1")) 
					return true;
				else
					return false;
			}
		}


		public static void SetSIPVisible(System.Windows.Forms.Control ctrl, bool visible)
		{
			// Both steps are applied: the input panel button on the window and the input panel
			// itself are shown or hidden together.
			IntPtr hwnd = GetHWnd(ctrl);
			if (visible)
			{
				SHFullScreen(hwnd, (int)FullScreenFlags.ShowSipButton);
				SipShowIM(SIPF_ON);
			}
			else
			{
				SHFullScreen(hwnd, (int)FullScreenFlags.HideSipButton);
				SipShowIM (SIPF_OFF);			
			}
		} 	
		#endregion

		#region TASKBAR VISIBILITY
		public static void SetTaskbarEnabled(System.Windows.Forms.Form form, bool enabled)
		{
			// Repeated calls with the same state return at once, because the flag is updated
			// before any shell call is made.
			if (_taskbarEnabled == enabled)
				return;
			
			// cache what we're doing so we don't duplicate
			_taskbarEnabled = enabled;

			// Grab the form's hwnd
			IntPtr hwnd = GetHWnd(form);
		
			if (enabled)
			{
				// Showing the taskbar: the form is restored to normal and moved 26 pixels down
				// with its height reduced by 26, so its bottom edge stays at the screen bottom,
				// then sent behind other windows.
				SHFullScreen(hwnd, (int)FullScreenFlags.ShowTaskbar);
				form.WindowState = FormWindowState.Normal;
				MoveWindow(hwnd, 0, 26, Screen.PrimaryScreen.Bounds.Width, Screen.PrimaryScreen.Bounds.Height - 26, 1);

				// Move our form to the back
				form.SendToBack();
			}
			else
			{
				// Hiding the taskbar: the form is maximized before the shell call and then sized
				// to cover the whole primary screen.
				form.WindowState = FormWindowState.Maximized;
				SHFullScreen(hwnd, (int)FullScreenFlags.HideTaskbar);
				MoveWindow(hwnd, 0, 0, Screen.PrimaryScreen.Bounds.Width, Screen.PrimaryScreen.Bounds.Height, 1);
			}
		}
		#endregion

		internal static void ShowWaitCursor()
		{
			// Cursor.Current is global, so each ShowWaitCursor should be paired with a
			// HideWaitCursor.
			Cursor.Current = Cursors.WaitCursor;
		}
		internal static void HideWaitCursor()
		{
			Cursor.Current = Cursors.Default;
		}

		#region CORP WEB URLS
		/// <summary>
		/// Get the url on the corporate site
		/// </summary>
		internal static string CalculateCorpWebUrl(string site)
		{
			// Hosts starting with "test." are reused as the base; any other host falls back to the
			// fixed address. site is appended directly, so it must begin with "/".
			if (Network.Network.Host.StartsWith("test."))
				return "http://" + Network.Network.Host  + site;
			return "http://my.corpsite.example" + site;
		}
		#endregion
	}
}
