// Part of the server stand-in (stubs/server): builds the sample tiles the server holds from the readable
// definitions in tiles/<id>/tile.xml (gallery entry, plain generated images, the tile's store, its scene
// and its script) into <exe dir>/built-tiles/<port>/<id>/ at start: StorageNode.xml, tile.zzml (binary ZZML,
// ZZMLWriter.cs), tile.zbc (bytecode, Assembler.cs) and the PNGs; and keeps each tile's tar.gz package.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;

namespace Welreto.Server
{
	public class SampleTiles
	{
		public class Tile
		{
			public string Id, Name, Description, LongDescription, Category, Color;
			public int Pos, CategoryPos, Version, Type;	// Type 0 split, 1 full
			public bool CarriesAds { get { return Type != 1; } }
			public byte[] Package, ThumbPng, QuarterPng;
		}

		readonly List<Tile> _tiles = new List<Tile>();
		public string[] Quotes = { "Welreto." };

		public SampleTiles(string definitions, string output, string host)
		{
			foreach (string dir in Directory.GetDirectories(definitions)) {
				if (!File.Exists(Path.Combine(dir, "tile.xml")))
					continue;
				XmlDocument doc = new XmlDocument();
				doc.Load(Path.Combine(dir, "tile.xml"));
				_tiles.Add(Build(Path.GetFileName(dir).ToLowerInvariant(), doc.DocumentElement, output, host));
			}
			_tiles.Sort(delegate(Tile a, Tile b) { return a.Pos - b.Pos; });
		}

		public List<string> Ids
		{
			get { return _tiles.ConvertAll(delegate(Tile t) { return t.Id; }); }
		}

		public Tile Find(string id)
		{
			return id == null ? null : _tiles.Find(delegate(Tile t) { return t.Id == id.ToLowerInvariant(); });
		}

		Tile Build(string id, XmlElement def, string output, string host)
		{
			Tile t = new Tile();
			t.Id = id;
			t.Name = def.GetAttribute("name");
			t.Description = def.GetAttribute("desc");
			t.LongDescription = def.GetAttribute("descLong");
			t.Category = def.GetAttribute("category");
			t.CategoryPos = int.Parse(def.GetAttribute("categoryPos"));
			t.Pos = int.Parse(def.GetAttribute("pos"));
			t.Version = int.Parse(def.GetAttribute("version"));
			t.Color = def.GetAttribute("color");
			XmlElement scene = (XmlElement)def.SelectSingleNode("scene");
			t.Type = scene.GetAttribute("type") == "fulltile" ? 1 : 0;

			string dir = Path.Combine(output, id);
			if (Directory.Exists(dir))
				Directory.Delete(dir, true);
			Directory.CreateDirectory(dir);

			StringBuilder node = new StringBuilder("<storagenode>\n");
			node.Append("\t<zzml type=\"file\" src=\"tile.zzml\"/>\n\t<bytecode type=\"file\" src=\"tile.zbc\"/>\n");
			File.WriteAllBytes(Path.Combine(dir, "tile.zzml"), ZZMLWriter.Compile(scene));
			File.WriteAllBytes(Path.Combine(dir, "tile.zbc"), Assemble(def.SelectSingleNode("script").InnerText.Replace("{host}", host), id));
			foreach (XmlElement png in def.SelectNodes("images/png")) {
				string name = png.GetAttribute("name");
				File.WriteAllBytes(Path.Combine(dir, name + ".png"), Png(int.Parse(png.GetAttribute("width")), int.Parse(png.GetAttribute("height")),
					png.GetAttribute("color"), png.GetAttribute("text"), png.GetAttribute("textColor")));
				node.AppendFormat("\t<{0} type=\"bitmap\" src=\"{0}.png\"/>\n", name);
			}
			XmlElement storage = (XmlElement)def.SelectSingleNode("storage");
			if (storage != null)
				node.Append(storage.InnerXml.Trim().Replace("{host}", host)).Append('\n');
			node.Append("</storagenode>\n");
			File.WriteAllText(Path.Combine(dir, "StorageNode.xml"), node.ToString());

			XmlNodeList quotes = def.SelectNodes("quotes/q");
			if (quotes.Count > 0) {
				Quotes = new string[quotes.Count];
				for (int i = 0; i < quotes.Count; i++)
					Quotes[i] = quotes[i].InnerText.Trim();
			}
			t.ThumbPng = Png(52, 44, t.Color, t.Name, "#FFFFFF");
			t.QuarterPng = Png(104, 90, t.Color, t.Name, "#FFFFFF");
			t.Package = Pack(dir, id);
			return t;
		}

		/// <summary>The tile's folder as a gzipped tar with entries &lt;id&gt;/&lt;file&gt;.</summary>
		static byte[] Pack(string dir, string id)
		{
			MemoryStream ms = new MemoryStream();
			using (TarOutputStream tar = new TarOutputStream(new GZipOutputStream(ms), Encoding.UTF8)) {
				foreach (string file in Directory.GetFiles(dir)) {
					byte[] data = File.ReadAllBytes(file);
					TarEntry entry = TarEntry.CreateTarEntry(id + "/" + Path.GetFileName(file));
					entry.Size = data.Length;
					tar.PutNextEntry(entry);
					tar.Write(data, 0, data.Length);
					tar.CloseEntry();
				}
			}
			return ms.ToArray();
		}

		public string GalleryXml()
		{
			StringBuilder x = new StringBuilder("<gallery>");
			List<string> done = new List<string>();
			foreach (Tile c in _tiles) {
				if (done.Contains(c.Category))
					continue;
				done.Add(c.Category);
				string cat = XmlConvert.EncodeLocalName(c.Category);
				x.AppendFormat("<{0}><pos type=\"int\" value=\"{1}\"/><tiles>", cat, c.CategoryPos);
				foreach (Tile t in _tiles)
					if (t.Category == c.Category)
						x.AppendFormat("<{0}><name value=\"{1}\"/><desc_short value=\"{2}\"/><desc_long value=\"{3}\"/><pos type=\"int\" value=\"{4}\"/></{0}>",
							t.Id, Esc(t.Name), Esc(t.Description), Esc(t.LongDescription), t.Pos);
				x.AppendFormat("</tiles></{0}>", cat);
			}
			return x.Append("</gallery>").ToString();
		}

		static string Esc(string s)
		{
			return System.Security.SecurityElement.Escape(s);
		}

		/// <summary>A plain image: a filled rectangle with centred text.</summary>
		public static byte[] Png(int width, int height, string color, string text, string textColor)
		{
			using (Bitmap bmp = new Bitmap(width, height))
			using (Graphics g = Graphics.FromImage(bmp)) {
				g.Clear(ColorTranslator.FromHtml(color));
				// The client keys out the colour of an image's top-left pixel: a 1px border takes it.
				g.DrawRectangle(Pens.Black, 0, 0, width - 1, height - 1);
				if (!string.IsNullOrEmpty(text)) {
					using (Font font = new Font(FontFamily.GenericSansSerif, Math.Max(6, Math.Min(height / 2, 14)), GraphicsUnit.Pixel))
					using (Brush brush = new SolidBrush(ColorTranslator.FromHtml(textColor == "" ? "#FFFFFF" : textColor))) {
						StringFormat f = new StringFormat();
						f.Alignment = f.LineAlignment = StringAlignment.Center;
						g.DrawString(text, font, brush, new RectangleF(0, 0, width, height), f);
					}
				}
				MemoryStream ms = new MemoryStream();
				bmp.Save(ms, ImageFormat.Png);
				return ms.ToArray();
			}
		}

		/// <summary>
		/// Assembles a script written one Assembler call per line: "Name arg arg ; comment", where an
		/// argument is "a string", a number, an opcode name (for Op) or a label name; "name:" places a label.
		/// </summary>
		public static byte[] Assemble(string source, string sourceFile)
		{
			Assembler asm = new Assembler(sourceFile + ".zs");
			Dictionary<string, Assembler.Label> labels = new Dictionary<string, Assembler.Label>();
			Func<string, Assembler.Label> label = delegate(string name) {
				Assembler.Label l;
				if (!labels.TryGetValue(name, out l))
					labels[name] = l = asm.NewLabel();
				return l;
			};
			int lineNo = 0;
			foreach (string raw in source.Split('\n')) {
				lineNo++;
				List<string> tokens = Tokens(raw);
				if (tokens.Count == 0)
					continue;
				try {
					if (tokens.Count == 1 && tokens[0].EndsWith(":")) {
						asm.Mark(label(tokens[0].TrimEnd(':')));
						continue;
					}
					Call(asm, tokens, label);
				}
				catch (Exception e) {
					throw new InvalidDataException(sourceFile + " script line " + lineNo + ": " + raw.Trim() + ": " + e.Message);
				}
			}
			return asm.ToArray();
		}

		static List<string> Tokens(string line)
		{
			List<string> tokens = new List<string>();
			int i = 0;
			while (i < line.Length) {
				char c = line[i];
				if (c == ';')
					break;
				if (char.IsWhiteSpace(c)) {
					i++;
					continue;
				}
				int start = i;
				if (c == '"') {
					i = line.IndexOf('"', i + 1);
					if (i < 0)
						throw new InvalidDataException("unterminated string: " + line);
					tokens.Add(line.Substring(start, ++i - start));
					continue;
				}
				while (i < line.Length && !char.IsWhiteSpace(line[i]) && line[i] != ';')
					i++;
				tokens.Add(line.Substring(start, i - start));
			}
			return tokens;
		}

		static void Call(Assembler asm, List<string> tokens, Func<string, Assembler.Label> label)
		{
			string name = tokens[0];
			int argc = tokens.Count - 1;
			foreach (MethodInfo m in typeof(Assembler).GetMethods(BindingFlags.Public | BindingFlags.Instance)) {
				ParameterInfo[] ps = m.GetParameters();
				if (m.Name != name)
					continue;
				bool variadic = ps.Length > 0 && ps[ps.Length - 1].ParameterType == typeof(int[]);
				int fixedCount = variadic ? ps.Length - 1 : ps.Length;
				if (argc != ps.Length && !(variadic && argc >= fixedCount))
					continue;
				object[] args = new object[ps.Length];
				List<int> rest = new List<int>();
				for (int i = 0; i < argc; i++) {
					Type type = i < fixedCount ? ps[i].ParameterType : typeof(int);
					object value = Value(tokens[i + 1], type, label);
					if (i < fixedCount)
						args[i] = value;
					else
						rest.Add((int)value);
				}
				if (variadic)
					args[ps.Length - 1] = rest.ToArray();
				m.Invoke(asm, args);
				return;
			}
			throw new InvalidDataException("no Assembler." + name + " taking " + argc + " argument(s)");
		}

		static object Value(string token, Type type, Func<string, Assembler.Label> label)
		{
			if (type == typeof(string))
				return token.Trim('"');
			if (type == typeof(Assembler.Label))
				return label(token);
			if (type == typeof(bool))
				return bool.Parse(token);
			if (type == typeof(double))
				return double.Parse(token, CultureInfo.InvariantCulture);
			int n;
			if (int.TryParse(token, out n))
				return type == typeof(byte) ? (object)(byte)n : n;
			// an opcode name
			FieldInfo f = typeof(Assembler).GetField(token, BindingFlags.Public | BindingFlags.Static);
			if (f == null)
				throw new InvalidDataException("unknown opcode or value " + token);
			object v = f.GetValue(null);
			return type == typeof(byte) ? (object)Convert.ToByte(v) : Convert.ToInt32(v);
		}
	}
}
