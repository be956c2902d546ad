/*
 * Checks low-level client rules one at a time: command-line switch parsing, the binary heap behind
 * the UI work queue, binary scene decoding, named wait events and a millisecond timer. The scene
 * tests build their input by hand with Scene and its writers Graphics, Short, Int and Str. These
 * writers put every number big-endian and every string as a presence byte plus UTF-16 units, so
 * every offset in the stream can be counted exactly. Each test makes its own objects and shares no
 * state with the others.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Threading;
using ValsaVio.Client;
using ValsaVio.Collections.Specialized;
using ValsaVio.Common;
using ValsaVio.Measurement;
using Xunit;

namespace Welreto.Tests
{
	/// <summary>
	/// Core rules that the jobs rest on: command line, ZZML scenes, the UI work queue's heap, and
	/// events and timing through the native stand-in (libcoredll.so through the dllmap).
	/// </summary>
	public class CoreTests
	{
		[Fact]
		public void CommandLine_ParsesSwitchesAndTheirWords()
		{
			CommandLine cl = new CommandLine();
			// Words before the first switch are dropped, and words after a switch join its value
			// with single spaces. Names match regardless of case or of the / or - prefix, and a
			// bare "/key:" gives an empty value.
			cl.Parse(new string[] { "lost", "/Out:a.txt", "b", "-v", "x", "y", "/key:" });
			Assert.Equal("a.txt b", cl["out"]);
			Assert.Equal("x y", cl["V"]);
			Assert.Equal(string.Empty, cl["KEY"]);
			Assert.False(cl.ContainsArguement("lost"));
			// A second Parse on the same instance is refused.
			Assert.Throws<InvalidOperationException>(() => cl.Parse(new string[] { "/a" }));
		}

		[Fact]
		public void CommandLine_RepeatedSwitchThrows()
		{
			// "/a:1" and "-A" name the same switch once case and prefix are set aside, so the
			// repeat throws.
			Assert.Throws<ArgumentException>(() => new CommandLine().Parse(new string[] { "/a:1", "-A" }));
		}

		[Fact]
		public void PriorityQueue_RemovesInOrderAfterRemovingAnItem()
		{
			BinaryPriorityQueue q = new BinaryPriorityQueue();
			foreach (int i in new int[] { 0, 3, 1, 4, 5, 6, 2 })
				q.Insert(i);
			// The list view shows the heap's array order: when 0,3,1,4,5,6,2 are inserted, none is
			// smaller than its parent, so nothing moves up and slot 3 holds 4.
			object four = ((IList)q)[3];
			Assert.Equal(4, four);
			// Removing from the middle must restore heap order, or the drain below would not come
			// out sorted.
			q.Remove(four);
			StringBuilder order = new StringBuilder();
			while (q.Count > 0)
				order.Append(q.Remove());
			Assert.Equal("012356", order.ToString());
		}

		[Fact]
		public void ZZML_DeserializesTileCanvasAndChildren()
		{
			ZZMLSGTile tile = (ZZMLSGTile)new BinaryZZMLDeserializer().Deserialize(Scene(false));
			Assert.Equal("split", tile.TileType);
			Assert.Null(tile.SearchEngineName);
			ZZMLSGCanvas c = (ZZMLSGCanvas)Assert.Single(tile.Canvases);
			Assert.Equal("c1", c.ID);
			Assert.Equal(new ZZMLSGRect(1, 2, 240, 320), c.Bounds);
			Assert.Equal(ZZMLSGBoundsMode.Manual, c.BoundsMode);
			// The four flag shorts that Graphics wrote (1, 0, 1, 0) read back as XWasSet, YWasSet,
			// Visible and Focusable.
			Assert.True(c.XWasSet && c.Visible && !c.YWasSet && !c.Focusable);
			// Graphics wrote "left=a ownerDraw bogus=x=y": a key=value pair sets a direction, a
			// bare word sets a flag, and the malformed entry is ignored.
			Assert.Equal("a", c.LeftFocusID);
			Assert.True(c.OwnerDrawsFocus);
			Assert.Equal("d", c.DownFocusID);
			Assert.Equal(7, c.layoutType);
			// "columns: 2;; wrap" splits on semicolons: the empty entry is skipped, a colon pair
			// keeps its text value, and a bare word becomes true.
			Assert.Equal("2", c.layoutProps["columns"]);
			Assert.Equal(true, c.layoutProps["wrap"]);
			ZZMLSGRectangle r = (ZZMLSGRectangle)Assert.Single(c.Children);
			Assert.Equal(new byte[] { 10, 20, 30 }, new byte[] { r.Pen.Red, r.Pen.Green, r.Pen.Blue });
		}

		[Fact]
		public void ZZML_RejectsBadHeaderAndCircularReference()
		{
			byte[] bad = Scene(false);
			bad[0] = 0;
			// A changed first header byte makes the deserializer return null rather than throw.
			Assert.Null(new BinaryZZMLDeserializer().Deserialize(bad));
			Assert.Throws<IOException>(() => new BinaryZZMLDeserializer().Deserialize(Scene(true)));
		}

		[Fact]
		public void EventWrapper_NamedAutoResetEventThroughCoredll()
		{
			string name = "CoreTests " + Guid.NewGuid();
			EventWrapper a = new EventWrapper(false, false, name);
			EventWrapper b = new EventWrapper(false, false, name);
			Assert.False(b.Wait(0));
			new Thread(() => { Thread.Sleep(50); a.Set(); }).Start();
			// A set through a wakes a wait through b, so both wrappers open one event by their
			// shared name.
			Assert.True(b.Wait(5000));
			// b's successful wait used up the signal, so the event reset itself.
			Assert.False(a.Wait(0));
			EventWrapper manual = new EventWrapper(true, true, null);
			// With both flags true the event starts signaled, and waiting on it does not clear it.
			Assert.True(manual.Wait(0) && manual.Wait(0));
			a.Close();
			b.Close();
			manual.Close();
			Assert.Throws<ObjectDisposedException>(() => a.Set());
		}

		[Fact]
		public void TickTimer_MeasuresElapsedTimeThroughCoredll()
		{
			TickTimer t = new TickTimer("test");
			Thread.Sleep(100);
			long ms = t.ElapsedMS;
			// The message carries the measured milliseconds when the check fails.
			Assert.True(t.Frequency >= 1000000 && ms >= 100 && ms < 5000, ms.ToString());
		}

		/// <summary>
		/// A tile with one canvas at offset 33 whose children array sits at offset 200 (or, when
		/// circular, the canvas itself).
		/// </summary>
		static byte[] Scene(bool circular)
		{
			MemoryStream s = new MemoryStream();
			Short(s, 0x7A7A); Short(s, 0x0100); Short(s, 0);
			Short(s, (int)ZZMLGraphcode.Tile);
			Str(s, "split"); Str(s, null); Str(s, null); Str(s, null); Str(s, null);
			// Canvas count 1, then the canvas offset. 6 header bytes, 2 for the graphcode, 13 for
			// "split" and 4 for the null strings reach 25, and the two ints bring the position to
			// 33.
			Int(s, 1); Int(s, 33);
			Assert.Equal(33, s.Position);
			Short(s, (int)ZZMLGraphcode.Canvas);
			// When circular, the canvas's children offset points back at the canvas itself, which
			// the reader rejects with an IOException.
			Graphics(s, "c1", 1, 0, "left=a ownerDraw bogus=x=y", circular ? 33 : 200);
			Str(s, null); Str(s, "d"); Int(s, 7); Str(s, "columns: 2;; wrap");
			// Pads up to offset 200, where the canvas record says its children array starts.
			while (s.Position < 200)
				s.WriteByte(0);
			Short(s, (int)ZZMLGraphcode.Array); Short(s, 1);
			Short(s, (int)ZZMLGraphcode.Rectangle);
			Graphics(s, "r", 0, 0, "", 0);
			// A presence byte for the pen, then its red, green and blue.
			s.WriteByte(1); s.WriteByte(10); s.WriteByte(20); s.WriteByte(30);
			return s.ToArray();
		}

		static void Graphics(MemoryStream s, string id, int xSet, int ySet, string focus, int children)
		{
			Str(s, id);
			Short(s, 1); Short(s, 2); Short(s, 240); Short(s, 320);
			Short(s, xSet); Short(s, ySet); Short(s, 1); Short(s, 0);
			Int(s, 0);
			Short(s, (int)ZZMLSGBoundsMode.Manual);
			Str(s, focus);
			// A flag byte says whether a children offset follows.
			s.WriteByte((byte)(children > 0 ? 1 : 0));
			if (children > 0)
				Int(s, children);
		}

		static void Short(MemoryStream s, int v)
		{
			// High byte first.
			s.WriteByte((byte)(v >> 8));
			s.WriteByte((byte)v);
		}

		static void Int(MemoryStream s, int v)
		{
			Short(s, v >> 16);
			Short(s, v);
		}

		static void Str(MemoryStream s, string v)
		{
			// Null is a single 0 byte. Otherwise it is 1, a length short and one short per UTF-16
			// unit, so "split" takes 13 bytes.
			s.WriteByte((byte)(v == null ? 0 : 1));
			if (v == null)
				return;
			Short(s, v.Length);
			foreach (char c in v)
				Short(s, c);
		}
	}
}
