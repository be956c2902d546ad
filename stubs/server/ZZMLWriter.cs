// Part of the server stand-in (stubs/server): writes a tile's scene in the binary ZZML format that
// the client's BinaryZZMLDeserializer reads, from the readable <scene> element of a sample tile definition.
// Field order follows the deserializer exactly: big-endian shorts and ints, strings as a presence byte,
// a short count and UTF-16 units, colours as a presence byte and RGB, nested objects by absolute offset.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Welreto.Server
{
	public class ZZMLWriter
	{
		const ushort MAGIC = 0x7A7A, VERSION = 0x0100;
		const short TILE = 0x09, CANVAS = 0x08, FILLSTYLE = 0x07, ARRAY = 0x1000;

		static readonly Dictionary<string, short> Codes = new Dictionary<string, short> {
			{ "rect", 0x102 }, { "ellipse", 0x103 }, { "circle", 0x104 }, { "text", 0x105 },
			{ "image", 0x107 }, { "textbox", 0x111 }, { "storeimage", 0x113 }, { "group", 0x114 }, { "button", 0x115 },
		};

		MemoryStream _s = new MemoryStream();
		// Objects reached by reference are appended after the object that names them.
		Queue<KeyValuePair<long, Action>> _pending = new Queue<KeyValuePair<long, Action>>();

		/// <summary>Compiles a &lt;scene type=".." searchName=".." searchUrl=".." searchTerms=".." button7=".."&gt; element.</summary>
		public static byte[] Compile(XmlElement scene)
		{
			ZZMLWriter w = new ZZMLWriter();
			w.Short(MAGIC);
			w.Short(VERSION);
			w.Short(0);
			w.Tile(scene);
			while (w._pending.Count > 0) {
				KeyValuePair<long, Action> p = w._pending.Dequeue();
				long offset = w._s.Length;
				w._s.Position = p.Key;
				w.Int((int)offset);
				w._s.Position = offset;
				p.Value();
			}
			return w._s.ToArray();
		}

		void Tile(XmlElement e)
		{
			Short(TILE);
			Str(Attr(e, "type"));
			Str(Attr(e, "searchName"));
			Str(Attr(e, "searchUrl"));
			Str(Attr(e, "searchTerms"));
			Str(Attr(e, "button7"));
			List<XmlElement> canvases = Children(e);
			Int(canvases.Count);
			foreach (XmlElement c in canvases) {
				XmlElement canvas = c;
				Ref(delegate { Canvas(canvas); });
			}
		}

		void Canvas(XmlElement e)
		{
			Short(CANVAS);
			GraphicsObject(e, "#FFFFFF");
			Str(Attr(e, "upFocus"));
			Str(Attr(e, "downFocus"));
			Int(0);	// manual layout
			Str(Attr(e, "layout"));
		}

		void Element(XmlElement e)
		{
			short code;
			if (!Codes.TryGetValue(e.Name, out code))
				throw new InvalidDataException("unknown scene element <" + e.Name + ">");
			Short(code);
			GraphicsObject(e, e.Name == "group" ? null : "#000000");
			switch (e.Name) {
				case "rect":
				case "ellipse":
				case "circle":
					Color(Attr(e, "pen"));
					break;
				case "text":
					Str(e.InnerText.Trim());
					Str(Attr(e, "font") ?? "Tahoma");
					Short(short.Parse(Attr(e, "size") ?? "10"));
					Byte(FontStyle(Attr(e, "style")));
					Short((short)Array.IndexOf(new string[] { "left", "center", "right" }, Attr(e, "align") ?? "left"));
					Short((short)(Attr(e, "editable") == "true" ? 1 : 0));
					foreach (string c in new string[] { "background", "border", "disabledText", "disabledBackground",
						"disabledBorder", "focusedText", "focusedBackground", "focusedBorder" })
						Color(Attr(e, c));
					Short(3);	// text input mode
					Str(Attr(e, "storePath"));
					break;
				case "image":
					Str(Attr(e, "href"));
					Int(0);
					break;
				case "storeimage":
					Str(Attr(e, "path"));
					Short((short)(Attr(e, "scale") == "crop" ? 1 : 0));
					break;
				case "textbox":
					Str(e.InnerText.Trim());
					break;
				case "group":
					Int(0);
					Str(Attr(e, "layout"));
					break;
				case "button":
					Str(Attr(e, "label"));
					Short(0);	// simple button
					foreach (string p in new string[] { "image", "focusedImage", "disabledImage", "selectedImage", "selectedFocusedImage", "selectedDisabledImage" })
						Str(Attr(e, p));
					Color(Attr(e, "textColor"));
					Color(Attr(e, "disabledTextColor"));
					Short(3);	// the label centred over the image (the client reads its ContentAlignment.imageUnderTextCenter)
					Byte(1);	// enabled
					Byte(0);	// not selected
					Str(Attr(e, "font") ?? "Tahoma");
					Short(short.Parse(Attr(e, "size") ?? "10"));
					Byte(FontStyle(Attr(e, "style")));
					break;
			}
		}

		/// <summary>The prefix every drawable shares. Unset width/height stay -1 and the bounds mode follows
		/// from which of them are set, as the ZZMLSGGraphicsObject setters do.</summary>
		void GraphicsObject(XmlElement e, string defaultFill)
		{
			Str(Attr(e, "id"));
			string x = Attr(e, "x"), y = Attr(e, "y"), w = Attr(e, "width"), h = Attr(e, "height");
			Short(short.Parse(x ?? "0"));
			Short(short.Parse(y ?? "0"));
			Short(short.Parse(w ?? "-1"));
			Short(short.Parse(h ?? "-1"));
			Short((short)(x != null ? 1 : 0));
			Short((short)(y != null ? 1 : 0));
			Short((short)(Attr(e, "visible") == "false" ? 0 : 1));
			Short((short)((Attr(e, "focusable") ?? (e.Name == "button" ? "true" : "false")) == "true" ? 1 : 0));
			string fill = Attr(e, "fill") ?? defaultFill;
			Ref(delegate {
				Short(FILLSTYLE);
				Color(fill);
				Byte(0);	// no gradient
			});
			Short((short)(w != null ? (h != null ? 3 : 2) : (h != null ? 1 : 0)));
			Str(Attr(e, "focus") ?? "");
			List<XmlElement> kids = Children(e);
			if (kids.Count == 0) {
				Byte(0);
				return;
			}
			Byte(1);
			Ref(delegate {
				Short(ARRAY);
				Short((short)kids.Count);
				foreach (XmlElement k in kids)
					Element(k);
			});
		}

		static byte FontStyle(string s)
		{
			return (byte)(s == "bold" ? 1 : s == "italic" ? 2 : 0);
		}

		static string Attr(XmlElement e, string name)
		{
			return e.HasAttribute(name) ? e.GetAttribute(name) : null;
		}

		static List<XmlElement> Children(XmlElement e)
		{
			List<XmlElement> list = new List<XmlElement>();
			foreach (XmlNode n in e.ChildNodes)
				if (n is XmlElement)
					list.Add((XmlElement)n);
			return list;
		}

		void Ref(Action write)
		{
			_pending.Enqueue(new KeyValuePair<long, Action>(_s.Position, write));
			Int(0);
		}

		void Color(string hex)
		{
			if (hex == null || hex == "none") {
				Byte(0);
				return;
			}
			int rgb = Convert.ToInt32(hex.TrimStart('#'), 16);
			Byte(1);
			Byte((byte)(rgb >> 16));
			Byte((byte)(rgb >> 8));
			Byte((byte)rgb);
		}

		void Str(string s)
		{
			if (s == null) {
				Byte(0);
				return;
			}
			Byte(1);
			Short((short)s.Length);
			foreach (char c in s)
				Short((short)c);
		}

		void Byte(byte b)
		{
			_s.WriteByte(b);
		}

		void Short(int v)
		{
			_s.WriteByte((byte)(v >> 8));
			_s.WriteByte((byte)v);
		}

		void Int(int v)
		{
			Short(v >> 16);
			Short(v);
		}
	}
}
