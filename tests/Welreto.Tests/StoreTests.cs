/*
 * Exercises the client's XML-backed store against a private temporary folder. Most tests copy the
 * shipped welreto.xml into that folder, load it through Storage and then check typed values, path
 * lookup, metadata and wildcards. Others write a small store by hand to cover file-backed nodes,
 * bitmaps and write-back. The store is reloaded with a fresh Storage over the same folder, so
 * anything asserted after a reload must have reached disk. The event test swaps the static UI
 * queue and restores it afterwards.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using ValsaVio.Client;
using Xunit;
using Path = System.IO.Path;

namespace Welreto.Tests
{
	/// <summary>
	/// The store as the program drives it: Storage over a folder holding a copy of the shipped
	/// Welreto/InitialStore, its reader and writer, and store change events through the UI queue.
	/// Paths are built with backslashes, so run under MONO_IOMAP=all.
	/// </summary>
	[Collection("Store")]
	public class StoreTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so every test gets its own empty folder, and
		/// Dispose removes it with everything written there.
		/// </summary>
		private readonly string _dir = Path.Combine(Path.GetTempPath(), "welreto-store-" + Guid.NewGuid().ToString("N"));

		public StoreTests()
		{
			Directory.CreateDirectory(_dir);
		}

		public void Dispose()
		{
			Directory.Delete(_dir, true);
		}

		private static string ShippedStoreFile()
		{
			// Climbs from the test assembly's folder toward the filesystem root, since the shipped
			// store sits beside the test project rather than in the build output.
			for (DirectoryInfo d = new DirectoryInfo(Path.GetDirectoryName(new Uri(typeof(StoreTests).Assembly.CodeBase).LocalPath)); d != null; d = d.Parent)
			{
				string file = Path.Combine(d.FullName, "Welreto/InitialStore/welreto.xml");
				if (File.Exists(file))
					return file;
			}
			throw new FileNotFoundException("Welreto/InitialStore/welreto.xml");
		}

		private Storage Load()
		{
			Storage storage = new Storage(_dir, "welreto");
			storage.Load();
			return storage;
		}

		private Storage LoadShipped()
		{
			// Overwrites any earlier copy so that each load starts from the shipped content.
			File.Copy(ShippedStoreFile(), Path.Combine(_dir, "welreto.xml"), true);
			return Load();
		}

		[Fact]
		public void ShippedStore_LoadsWhatStartNeeds()
		{
			Storage storage = LoadShipped();
			StorageNode root = storage.Root;

			Assert.Equal(16, root.getNode("/ui/config/MaxNumTiles").value);
			// The mixed-case path must still resolve: an absent path gives a NullStorageNode
			// (checked below), which would fail this type check.
			Assert.IsType<int>(root.getNode("/UI/Config/MinImageCacheSize").value);
			Assert.IsType<string>(root.getNode("/ui/config/SearchEngineURL").value);
			for (int i = 1; i <= 5; i++)
				Assert.IsType<string>(storage._Root.OpenKey("/service-agreement/eula" + i).Value);
			Assert.Equal("info", storage._Root["/system/logging/loglevel"]);
			// The shipped tile list has sixteen slots, tile_1 to tile_16.
			Assert.Equal(16, storage._Root.FindKey("/user/tilelist").SubItemCount);
			Assert.IsType<NullStorageNode>(root.getNode("/ui/config/absent"));
		}

		[Fact]
		public void Reader_PutsOtherAttributesInMetadata()
		{
			Storage storage = LoadShipped();
			TileMapping slot = new TileMapping(storage._Root.FindKey("/user/tilelist/tile_3"));
			Assert.Equal("weather", slot.id);
			Assert.Equal(3, slot.tilenumber);
			Assert.Equal(TileMapping.TileType.split, slot.type);

			IStorageProvider node = storage._Root.OpenKey("/data");
			// The attribute flags make the reader keep sync and refresh as metadata next to the
			// typed value, in document order.
			XmlStorageNodeReader reader = new XmlStorageNodeReader(new MemoryStream(Encoding.UTF8.GetBytes(
				"<data><a type=\"int\" value=\"3\" sync=\"http://127.0.0.1/a\" refresh=\"60\" /></data>")), storage, StorageNodeSerializationSettings.AllFlags);
			reader.ReadNode(node);
			reader.Close();
			Assert.Equal(3, node["a"]);
			Assert.Equal("http://127.0.0.1/a", node.FindKey("a").FindNodeMetadataKey("sync").Value);
			Assert.Equal(new string[] { "sync", "refresh" }, node.FindKey("a").FindNodeMetadata().GetSubItemKeys());
		}

		[Fact]
		public void GetItems_MatchesWildcardsButNotMetadata()
		{
			Storage storage = LoadShipped();
			// "tile_1*" matches tile_1 and tile_10 to tile_16, which makes eight slots with
			// tile_16 last at index 7.
			ArrayList slots = storage._Root.GetItems("/user/tilelist/tile_1*");
			Assert.Equal(8, slots.Count);
			Assert.Equal("/user/tilelist/tile_16", ((IStorageProvider)slots[7]).Address);
			Assert.Single(storage._Root.FindKey("user").GetItems("*"));
			// Slots carry attributes such as id and type, yet a wildcard over a slot returns
			// nothing, so metadata never counts as items.
			Assert.Empty(storage._Root.FindKey("/user/tilelist/tile_1").GetItems("*"));
		}

		[Fact]
		public void Change_FlushedThenReloaded_IsThere_VolatileIsNot()
		{
			Storage storage = LoadShipped();
			storage.Root.createNode("/user/zzid").value = "abc";
			IStorageProvider count = storage._Root.OpenKey("/user/counts/launches");
			// A long value must come back as a long: a boxed 7L does not equal a boxed int 7.
			count.Value = 7L;
			storage._Root.OpenKey("/user/when").Value = new DateTime(2020, 1, 2, 3, 4, 5);
			IStorageProvider runtime = storage._Root.OpenKey("/runtime");
			// The node is marked volatile before it gets a child, and after the reload the whole
			// /runtime branch is missing.
			Storage._MakeVolatile(runtime);
			runtime.OpenKey("x").Value = "gone";
			// Only the count node is passed in, yet the reload expects zzid and the date too, so
			// the flush writes the whole file.
			storage.LocalFlush(count);

			Storage reloaded = Load();
			Assert.Equal("abc", reloaded.Zzid);
			Assert.Equal(7L, reloaded._Root["/user/counts/launches"]);
			Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5), reloaded._Root["/user/when"]);
			Assert.Equal(16, reloaded.Root.getNode("/ui/config/MaxNumTiles").value);
			Assert.Null(reloaded._Root.FindKey("/runtime"));
		}

		[Fact]
		public void BrokenStoreFile_ReaderFallsBackToLastKnownGood()
		{
			Storage storage = LoadShipped();
			storage._Root.OpenKey("/user/zzid").Value = "saved";
			storage.Save();
			// Truncated XML; the load below must still return the value that Save wrote.
			File.WriteAllText(Path.Combine(_dir, "welreto.xml"), "<welreto><user>");

			Storage reloaded = Load();
			Assert.Equal("saved", reloaded.Zzid);
		}

		[Fact]
		public void StorageNodeWithSrc_LoadsAndSavesItsOwnFile()
		{
			File.WriteAllText(Path.Combine(_dir, "welreto.xml"),
				"<welreto><tiles><t1 type=\"storagenode\" src=\"tiles/t1/StorageNode.xml\" /></tiles></welreto>");
			Directory.CreateDirectory(Path.Combine(_dir, "tiles/t1"));
			string tileFile = Path.Combine(_dir, "tiles/t1/StorageNode.xml");
			File.WriteAllText(tileFile, "<t1><zzml type=\"file\" src=\"scene.zzml\" /><store><n value=\"v\" /></store></t1>");

			Storage storage = Load();
			// The tile name differs in case from the stored key, and lookup still finds it.
			StorageNode tile = storage.OpenTilespace("T1");
			Assert.Equal("v", tile.getNode("store/n").value);
			string zzml = (string)((StorageNode)tile.getNode("zzml")).FindNodeMetadataKey("FileReference").Value;
			// The file's src is resolved against the folder of the tile's own file, not the store
			// folder.
			Assert.Equal(Path.GetFullPath(Path.Combine(_dir, "tiles/t1/scene.zzml")), Path.GetFullPath(zzml));

			IStorageProvider n = storage._Root.FindKey("/tiles/t1/store/n");
			n.Value = "w";
			storage.LocalFlush(n);
			Assert.Contains("\"w\"", File.ReadAllText(tileFile));
			// The changed value goes only to the tile's file; the main file keeps just the
			// reference.
			Assert.DoesNotContain("store", File.ReadAllText(Path.Combine(_dir, "welreto.xml")));
			Assert.Equal("w", Load().Root.getNode("/tiles/t1/store/n").value);
		}

		[Fact]
		public void BitmapNode_ReadsItsFileWhenUsed_InSizedCopies_OrTheErrorImage()
		{
			File.WriteAllText(Path.Combine(_dir, "welreto.xml"),
				"<welreto><ui><art type=\"bitmap\" src=\"art.png\" /><gone type=\"bitmap\" src=\"gone.png\" /></ui></welreto>");
			StorageNode root = Load().Root;
			// The image is written after the load, so the node must read its file only when first
			// used.
			using (Bitmap b = new Bitmap(8, 6))
				b.Save(Path.Combine(_dir, "art.png"), ImageFormat.Png);

			ZZBitmap art = root.BitmapItem("/UI/Art");
			Assert.Equal(8, art.Width);
			Assert.Equal(new Size(4, 3), art.GetBitmap(4, 3, 0).Size);
			Assert.Equal(new Size(2, 2), art.GetBitmap(2, 2, 1).Size);
			ZZBitmap gone = root.BitmapItem("/ui/gone");
			// A missing file leaves no bitmap until an error image is set, which then supplies its
			// size.
			Assert.Null(gone.Bitmap);
			gone.SetErrorImage(art);
			Assert.Equal(6, gone.Height);
		}

		[Fact]
		public void ChangeEvents_ReachHandlersThroughTheUIQueue_ButNotThroughValueWithoutEvents()
		{
			Storage storage = LoadShipped();
			ZZQueue saved = ThreadManager.UIProcessQueue;
			// A fresh queue keeps events queued by other tests out of this one; the finally block
			// puts the shared static back.
			ThreadManager.UIProcessQueue = new ZZQueue(storage._Root.OpenKey("system/threads/ui/queue").GetNonVolatileReference(), null, null);
			try
			{
				ArrayList senders = new ArrayList();
				StorageNode a = (StorageNode)storage.Root.createNode("/user/a");
				StorageNode b = (StorageNode)storage.Root.createNode("/user/b");
				a.onChange += delegate (ClientEventArgs e) { senders.Add(e.sender); };
				b.onChange += delegate (ClientEventArgs e) { senders.Add(e.sender); };

				((NonEventingStorageNode)storage._Root.FindKey("/user/a"))._Value = 1;
				ThreadManager.UIProcessQueue.DoProcess();
				Assert.Empty(senders);
				Assert.Equal(1, a.value);

				a.value = 2;
				b.value = 3;
				// Handlers run only when the queue is processed, in the order the values changed.
				Assert.Empty(senders);
				ThreadManager.UIProcessQueue.DoProcess();
				Assert.Equal(new object[] { a, b }, senders.ToArray());

				int triggered = 0;
				ThreadManager.UIProcessQueue.EnqueueDelayedTriggerItem("trigger", delegate { triggered++; }, 60, 0);
				ThreadManager.UIProcessQueue.DoProcess();
				Assert.Equal(1, triggered);
			}
			finally
			{
				ThreadManager.UIProcessQueue = saved;
			}
		}
	}
}
