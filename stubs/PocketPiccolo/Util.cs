// Stands in for the missing zoomable-UI library: its utility types (points, matrices, paint and pick contexts).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace GARREREN.LORRILIO.PocketPiccolo.Util {
	public struct PointF {
		public float X;
		public float Y;

		public PointF(float x, float y) {
			X = x;
			Y = y;
		}
	}

	/// <summary>
	/// 2x3 affine matrix; a point maps to (M11*x + M21*y + OffsetX, M12*x + M22*y + OffsetY).
	/// </summary>
	public class PMatrix {
		internal float m11 = 1, m12, m21, m22 = 1, dx, dy;

		public PMatrix() {
		}

		internal PMatrix(float m11, float m12, float m21, float m22, float dx, float dy) {
			this.m11 = m11; this.m12 = m12; this.m21 = m21; this.m22 = m22; this.dx = dx; this.dy = dy;
		}

		public float OffsetX {
			get { return dx; }
			set { dx = value; }
		}

		public float OffsetY {
			get { return dy; }
			set { dy = value; }
		}

		public float Scale {
			get { return (float)Math.Sqrt(m11 * m11 + m12 * m12); }
		}

		public bool IsInvertible {
			get { float d = m11 * m22 - m12 * m21; return d != 0 && !float.IsNaN(d) && !float.IsInfinity(d); }
		}

		/// <summary>Scales in local coordinates; the offset stays.</summary>
		public void ScaleBy(float s) {
			m11 *= s; m12 *= s; m21 *= s; m22 *= s;
		}

		/// <summary>Translates in local coordinates.</summary>
		internal void TranslateBy(float tx, float ty) {
			dx += m11 * tx + m21 * ty;
			dy += m12 * tx + m22 * ty;
		}

		/// <summary>this = this * m: m is applied first.</summary>
		internal void Multiply(PMatrix m) {
			float a = m11 * m.m11 + m21 * m.m12, b = m12 * m.m11 + m22 * m.m12;
			float c = m11 * m.m21 + m21 * m.m22, d = m12 * m.m21 + m22 * m.m22;
			float x = m11 * m.dx + m21 * m.dy + dx, y = m12 * m.dx + m22 * m.dy + dy;
			m11 = a; m12 = b; m21 = c; m22 = d; dx = x; dy = y;
		}

		internal void SetTo(PMatrix m) {
			m11 = m.m11; m12 = m.m12; m21 = m.m21; m22 = m.m22; dx = m.dx; dy = m.dy;
		}

		internal PMatrix Clone() {
			return new PMatrix(m11, m12, m21, m22, dx, dy);
		}

		internal PMatrix Inverse() {
			float d = m11 * m22 - m12 * m21;
			return new PMatrix(m22 / d, -m12 / d, -m21 / d, m11 / d, (m21 * dy - m22 * dx) / d, (m12 * dx - m11 * dy) / d);
		}

		/// <summary>Matrix that scales by s, rotates by theta, then translates to (x, y).</summary>
		internal static PMatrix FromPositionScaleRotation(float x, float y, float s, float theta) {
			float c = (float)Math.Cos(theta) * s, n = (float)Math.Sin(theta) * s;
			return new PMatrix(c, n, -n, c, x, y);
		}

		/// <summary>Each element moved the fraction t from a to b.</summary>
		internal static PMatrix Lerp(PMatrix a, PMatrix b, float t) {
			return new PMatrix(a.m11 + (b.m11 - a.m11) * t, a.m12 + (b.m12 - a.m12) * t, a.m21 + (b.m21 - a.m21) * t,
				a.m22 + (b.m22 - a.m22) * t, a.dx + (b.dx - a.dx) * t, a.dy + (b.dy - a.dy) * t);
		}

		internal Matrix ToMatrix() {
			return new Matrix(m11, m12, m21, m22, dx, dy);
		}

		internal PointF Transform(PointF p) {
			return new PointF(m11 * p.X + m21 * p.Y + dx, m12 * p.X + m22 * p.Y + dy);
		}

		internal RectangleF Transform(RectangleF r) {
			return BoundsOf(this, r);
		}

		public RectangleF InverseTransform(RectangleF r) {
			return BoundsOf(Inverse(), r);
		}

		// bounding box of the four mapped corners
		private static RectangleF BoundsOf(PMatrix m, RectangleF r) {
			PointF a = m.Transform(new PointF(r.Left, r.Top)), b = m.Transform(new PointF(r.Right, r.Top));
			PointF c = m.Transform(new PointF(r.Left, r.Bottom)), d = m.Transform(new PointF(r.Right, r.Bottom));
			float x0 = Math.Min(Math.Min(a.X, b.X), Math.Min(c.X, d.X)), x1 = Math.Max(Math.Max(a.X, b.X), Math.Max(c.X, d.X));
			float y0 = Math.Min(Math.Min(a.Y, b.Y), Math.Min(c.Y, d.Y)), y1 = Math.Max(Math.Max(a.Y, b.Y), Math.Max(c.Y, d.Y));
			return new RectangleF(x0, y0, x1 - x0, y1 - y0);
		}
	}

	public static class PUtil {
		private static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
		private static readonly long epoch = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;

		/// <summary>Milliseconds, monotonic.</summary>
		public static long CurrentTimeMillis {
			get { return epoch + clock.ElapsedMilliseconds; }
		}

		public static float DistanceBetweenPoints(PointF a, PointF b) {
			float x = a.X - b.X, y = a.Y - b.Y;
			return (float)Math.Sqrt(x * x + y * y);
		}

		public static RectangleF IntersectionOfRectangles(RectangleF a, RectangleF b) {
			return RectangleF.Intersect(a, b);
		}

		/// <summary>Union in which an empty rectangle takes no part.</summary>
		public static RectangleF UnionOfRectangles(RectangleF a, RectangleF b) {
			if (a.IsEmpty) return b;
			if (b.IsEmpty) return a;
			return RectangleF.Union(a, b);
		}

		public static bool RectanglesIntersect(RectangleF a, RectangleF b) {
			return a.IntersectsWith(b);
		}

		/// <summary>
		/// Size of the text as Graphics2D.DrawString draws it, trailing spaces included: they
		/// part the text from what is laid out after it ("or " before a link).
		/// </summary>
		public static SizeF MeasureString(Graphics g, string text, Font font) {
			return g.MeasureString(text, font, System.Drawing.PointF.Empty, new StringFormat(StringFormatFlags.MeasureTrailingSpaces));
		}
	}

	/// <summary>Drawing surface handed to nodes; float coordinates over System.Drawing.Graphics.</summary>
	public class Graphics2D {
		internal readonly Graphics g;

		internal Graphics2D(Graphics g) {
			this.g = g;
		}

		public void FillRectangle(Brush b, float x, float y, float w, float h) { g.FillRectangle(b, x, y, w, h); }
		public void FillRectangle(Brush b, RectangleF r) { g.FillRectangle(b, r); }
		public void DrawRectangle(Pen p, float x, float y, float w, float h) { g.DrawRectangle(p, x, y, w, h); }
		public void FillEllipse(Brush b, float x, float y, float w, float h) { g.FillEllipse(b, x, y, w, h); }
		public void DrawEllipse(Pen p, float x, float y, float w, float h) { g.DrawEllipse(p, x, y, w, h); }
		public void DrawLine(Pen p, float x1, float y1, float x2, float y2) { g.DrawLine(p, x1, y1, x2, y2); }
		public void DrawLine(Pen p, PointF a, PointF b) { g.DrawLine(p, a.X, a.Y, b.X, b.Y); }
		public void DrawPolygon(Pen p, PointF[] points) { g.DrawPolygon(p, ToDrawing(points)); }
		public void FillPolygon(Brush b, PointF[] points) { g.FillPolygon(b, ToDrawing(points)); }

		public void DrawImage(Image image, RectangleF dest, RectangleF src, ImageAttributes attributes) {
			// The destination-rectangle form: Mono's corner-points form ignores the current transform.
			g.DrawImage(image, Rectangle.Round(dest), src.X, src.Y, src.Width, src.Height, GraphicsUnit.Pixel, attributes);
		}

		public void DrawImage(Image image, float x, float y) { g.DrawImage(image, x, y, image.Width, image.Height); }
		public void DrawString(string s, Font font, Brush b, RectangleF layout) { g.DrawString(s, font, b, layout); }
		public void DrawString(string s, Font font, Brush b, float x, float y) { g.DrawString(s, font, b, x, y); }
		public void ScaleTransform(float s) { g.ScaleTransform(s, s); }
		public void ResetMatrix() { g.ResetTransform(); }

		private static System.Drawing.PointF[] ToDrawing(PointF[] points) {
			System.Drawing.PointF[] result = new System.Drawing.PointF[points.Length];
			for (int i = 0; i < points.Length; i++) result[i] = new System.Drawing.PointF(points[i].X, points[i].Y);
			return result;
		}
	}

	/// <summary>
	/// State of one paint pass. Every push saves the graphics state and its pop restores it, so
	/// transforms or clips a node leaves behind between the two are undone.
	/// </summary>
	public class PPaintContext {
		private readonly Graphics2D graphics;
		private readonly Stack<GraphicsState> states = new Stack<GraphicsState>();
		private readonly Stack<float> scales = new Stack<float>();
		private float scale;

		internal PPaintContext(Graphics g, float scale) {
			graphics = new Graphics2D(g);
			this.scale = scale;
		}

		public Graphics2D Graphics {
			get { return graphics; }
		}

		/// <summary>Device pixels per local unit at this point of the paint.</summary>
		public float Scale {
			get { return scale; }
		}

		public void PushClip(Region clip) {
			Save();
			graphics.g.IntersectClip(clip);
		}

		public void PopClip() {
			Restore();
		}

		public void PushTransform(PMatrix matrix) {
			Save();
			if (matrix != null) {
				using (Matrix m = matrix.ToMatrix()) graphics.g.MultiplyTransform(m);
				scale *= matrix.Scale;
			}
		}

		public void PopTransform(PMatrix matrix) {
			Restore();
		}

		private void Save() {
			states.Push(graphics.g.Save());
			scales.Push(scale);
		}

		private void Restore() {
			graphics.g.Restore(states.Pop());
			scale = scales.Pop();
		}
	}

	/// <summary>
	/// Nodes and matrices from the camera down to the node being picked. PickBounds is the
	/// pick rectangle in the frame of the last pushed matrix; the picked node is the last pushed.
	/// </summary>
	public class PPickPath {
		private readonly List<PNode> nodes = new List<PNode>();
		private readonly Stack<RectangleF> bounds = new Stack<RectangleF>();

		internal PPickPath(RectangleF pickBounds) {
			bounds.Push(pickBounds);
		}

		public RectangleF PickBounds {
			get { return bounds.Peek(); }
		}

		internal PNode PickedNode {
			get { return nodes.Count > 0 ? nodes[nodes.Count - 1] : null; }
		}

		internal List<PNode> Nodes {
			get { return nodes; }
		}

		public void PushNode(PNode node) {
			nodes.Add(node);
		}

		public void PopNode(PNode node) {
			nodes.RemoveAt(nodes.Count - 1);
		}

		public void PushMatrix(PMatrix matrix) {
			bounds.Push(matrix.IsInvertible ? matrix.InverseTransform(PickBounds) : RectangleF.Empty);
		}

		public void PopMatrix(PMatrix matrix) {
			bounds.Pop();
		}
	}
}
