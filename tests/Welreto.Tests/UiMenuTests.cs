/*
 * Tests the zero menu in two ways. First it checks the gallery's search and iteration rules on
 * plain Gallery, CategoryNode and TileNode objects. Then it drives the menu's tabs on the one form
 * that UiCoreTests starts, reaching that form's private static field and its Start method by
 * reflection. Every read or change of UI state goes through Ui on the form's thread, and Key sends
 * one key through ProcessKey and then waits in Settle. OpenMenu always shows the tab control on
 * the Add Tile tab before stepping to the tab a test asks for, and CloseMenu goes back to the zoom
 * space. Store helpers write inbox messages into the client store and read its lists, so the tests
 * can check what a menu action changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ValsaVio.Client;
using ValsaVio.Client.Network;
using Xunit;
using Path = System.IO.Path;
using TabControl = ValsaVio.Client.TabControl;

namespace Welreto.Tests
{
	/// <summary>
	/// The zero menu: the gallery rules its Add Tile tab rests on, then its jobs (Help, Add
	/// Tile, Inbox, Deleted, Exit) through ValsaVioControl on the form UiCoreTests starts, keys in
	/// through ProcessKey. In the "Store" collection with UiCoreTests: one form, one client.
	/// </summary>
	[Collection("Store")]
	public class UiMenuTests
	{
		/// <summary>
		/// SearchGallery gives the test direct access to prune through Search. It is built with
		/// null as the gallery's second argument, so only the pruning over the node list is
		/// exercised.
		/// </summary>
		class SearchGallery : Gallery
		{
			public SearchGallery(ArrayList list) : base(list, null) { }
			/// <summary>
			/// The test reads true as "at least one tile matched the query".
			/// </summary>
			public bool Search(string query) { return prune(query); }
		}

		/// <summary>
		/// "NIGHT l.fe" can only match yelp's "Yelp Night Life" if case is ignored and the dot
		/// matches any character. Food stays because it holds that match, but the search closes it
		/// even though it was expanded. "(night" is an unbalanced pattern, and the search reports
		/// false for it.
		/// </summary>
		[Fact]
		public void GallerySearch_IsACaseInsensitiveRegexOverTheTiles()
		{
			CategoryNode food = new CategoryNode("Food", 1), news = new CategoryNode("News", 2);
			TileNode yelp = new TileNode("YELP", "Yelp Night Life", "Reviews", "Real reviews", 1);
			TileNode menu = new TileNode("MENU", "Menus", "Lunch menus", "Menus near you", 2);
			TileNode wire = new TileNode("WIRE", "Wire", "Headlines", "World headlines", 1);
			food.Expanded = true;
			// Food is opened first so the assertion below can see that the search closes it.
			SearchGallery gallery = new SearchGallery(new ArrayList { food, yelp, menu, news, wire });

			Assert.True(gallery.Search("NIGHT l.fe"));
			Assert.False(yelp.Pruned);
			Assert.True(menu.Pruned && wire.Pruned && news.Pruned);
			Assert.False(food.Pruned);
			Assert.False(food.Expanded);

			// "world HEAD" matches wire's description "World headlines", so news comes back, and
			// food and yelp, which matched before, are now pruned.
			Assert.True(gallery.Search("world HEAD"));
			Assert.True(food.Pruned && yelp.Pruned);
			Assert.False(news.Pruned || wire.Pruned);

			Assert.False(gallery.Search("pizza"));
			Assert.True(food.Pruned && news.Pruned && yelp.Pruned && menu.Pruned && wire.Pruned);
			Assert.False(gallery.Search("(night"));
		}

		[Fact]
		public void GalleryIterator_MovesOverTheNodesOnShowAndStopsAtTheEnds()
		{
			Start();
			// The whole body runs in one Ui call on the form's thread. The trailing return 0 is
			// there only because this file's Ui takes a Func<T>.
			Ui(() => {
				RootNode root = new RootNode();
				CategoryNode b = new CategoryNode("B", 2), a = new CategoryNode("A", 1);
				TileNode a1 = new TileNode("A1", "a one", "", "", 1), a2 = new TileNode("A2", "a two", "", "", 2);
				root.addChild(b);
				root.addChild(a);
				a.addChild(a2);
				a.addChild(a1);
				// The nodes are added out of order (B before A, A2 before A1). After init, the
				// assertions show the iterator walking them by their numbers: a, a1, a2, b.
				root.init();
				ArrayList list = new ArrayList { a, a1, a2, b };
				Gallery gallery = new Gallery(list, root);
				GalleryIterator it = root.getIterator();

				Assert.Same(a, it.Current);
				Assert.False(it.MovePrev());
				Assert.True(it.MoveNext());
				Assert.Same(b, it.Current);
				Assert.False(it.MoveNext());

				// Clicking a opens it while the iterator stays on b, so MovePrev now lands on a2,
				// the last child on show.
				gallery.OnClick(a);
				Assert.Same(b, it.Current);
				Assert.True(it.MovePrev());
				Assert.Same(a2, it.Current);
				// The clone moves on its own: stepping the copy back to a1 leaves the original on
				// a2.
				GalleryIterator copy = it.clone();
				Assert.True(copy.MovePrev());
				Assert.Same(a1, copy.Current);
				Assert.Same(a2, it.Current);
				Assert.Same(a, it.getCurrCategory());
				it.setCurrAsCategory();
				Assert.Same(a, it.Current);
				// With a open, four rows are shown, so the root's drawable must be taller than
				// three tile rows.
				Assert.True(root.getDrawable().height > 3 * ((TileNode)a1).getDrawable().height);

				// a search shows only the categories with matches, closed; opened, only the matches
				Assert.True(gallery.OnSearch("two"));
				// After searching "two", a is shown closed and b is hidden, so MoveNext fails
				// until a is opened; after that only a2 shows under it.
				Assert.Same(a, it.Current);
				Assert.False(it.MoveNext());
				gallery.OnClick(a);
				Assert.True(it.MoveNext());
				Assert.Same(a2, it.Current);
				Assert.False(it.MoveNext());
				// OnClear brings every node back in order and leaves a open.
				gallery.OnClear();
				Assert.Same(a, it.Current);
				Assert.Equal(new object[] { a, a1, a2, b }, root.Shown.ToArray());
				return 0;
			});
		}

		[Fact]
		public void ZeroMenu_LeftAndRightWrapThroughTheTabs()
		{
			OpenMenu(TabControl.ADD_TILE_TAB);
			// Left and Right change tabs only while the close button has the focus.
			Ui(() => { Menu.Focus = Menu.CloseButton; return 0; });
			Key(Keys.Left);
			Assert.Equal(TabControl.HELP_TAB, Tabs.CurrentIndex);
			Assert.IsType<HelpTab>(CurrentTab);
			// F1 and F2 also change tabs: from Help, F1 lands on Exit, and after one Right, F2
			// lands on Add Tile.
			Key(Keys.F1);
			Assert.Equal(TabControl.EXIT_TAB, Tabs.CurrentIndex);
			Key(Keys.Right);
			Key(Keys.F2);
			Assert.Equal(TabControl.ADD_TILE_TAB, Tabs.CurrentIndex);
			CloseMenu();
		}

		[Fact]
		public void Help_ShowsTheKeyGuideAndPagesThroughIt()
		{
			OpenMenu(TabControl.HELP_TAB);
			TabItem help = CurrentTab;
			// The tab control's upper canvas is the Help tab's own.
			Assert.Same(help.getUpperCanvas(), Ui(() => Tabs.getUpperCanvas()));
			Text guide = Ui(() => (Text)help.ScrollingCanvas.GetChild(0));
			Assert.Contains("Add Tile", Ui(() => guide.text));
			Key(Keys.Down);
			// Down scrolls the guide up, which makes its offset negative; Up brings it back to
			// exactly 0.
			Assert.True(Ui(() => help.ScrollingCanvas.OffsetY) < 0);
			Key(Keys.Up);
			Assert.Equal(0f, Ui(() => help.ScrollingCanvas.OffsetY));
			CloseMenu();
		}

		[Fact]
		public void Exit_Key1SaysGoodbyeAndEndsTheProgram()
		{
			OpenMenu(TabControl.EXIT_TAB);
			// _exiting is static, so the test clears it afterwards; otherwise the control shared
			// with later tests would stay in the exiting state.
			FieldInfo exiting = typeof(ValsaVioControl).GetField("_exiting", BindingFlags.NonPublic | BindingFlags.Static);
			Ui(() => {
				// The key and the timer change run in one call on the UI thread, so no timer tick
				// can run between them.
				Control.ProcessKey(Keys.D1);
				// the timer that ends the message loop is stopped before it can fire
				((System.Windows.Forms.Timer)Field(Control, "_exitTimer")).Enabled = false;
				return 0;
			});
			Settle();
			Assert.True(ValsaVioControl.IsExiting);
			Assert.Equal("MessageView", ViewName);
			exiting.SetValue(null, false);
			Ui(() => { Control.PopView(); return 0; });
			Settle();
			CloseMenu();
		}

		[Fact]
		public void AddTile_BrowseAndGetIntoTheChosenSlot()
		{
			OpenMenu(TabControl.ADD_TILE_TAB);
			GalleryIterator it = Ui(() => GalleryBuilder.getInstance().getGallery().Root.getIterator());
			// Up is pressed until the iterator is on a node that is not a tile.
			while (Ui(() => it.Current.Tile))
				Key(Keys.Up);
			// down the tree to the first tile not yet in the zoom space, opening categories on the way
			for (int i = 0; !Ui(() => it.Current is TileNode && !((TileNode)it.Current).InZoomSpace()); i++) {
				Assert.True(i < 30, "no tile to add: at " + Ui(() => it.Current.Name + " " + Menu.Focus.id));
				// A closed category is opened with Right; anything else is left with Down.
				Key(Ui(() => it.Current.Category && it.Current.Collapsed) ? Keys.Right : Keys.Down);
			}
			TileNode tile = (TileNode)Ui(() => it.Current);
			// Enter on a tile opens its detail, whose summary must name the same tile.
			Key(Keys.Enter);
			Assert.IsType<ZeroMenuDetail>(Ui(() => Menu.CurrentDisplay));
			string tileId = Ui(() => ((TileSummary)Field(Menu.CurrentDisplay, "_tileSummary")).TileID);
			Assert.Equal(tileId, Ui(() => TileNode.getTileSummary(tile).TileID));

			// Key 1 asks to get the tile: a message shows first, and then the slot grid is put up.
			Key(Keys.D1);
			Assert.Equal("MessageView", ViewName);
			WaitFor(() => Control.ActiveViewName == "ZeroMenuView" && Menu.CurrentDisplay is ZeroMenuGrid && Menu.CurrentDisplay.Parent != null, "the slot grid");
			Settle();
			Key(Keys.Enter);
			Assert.IsType<ZeroMenuGrid>(Ui(() => Menu.CurrentDisplay));

			// from the cancel button in the centre, up is slot 6 (row 2, column 2)
			Key(Keys.Up);
			// Enter and the slot read share one Ui call, so no other work on the UI thread runs
			// between placing the tile and reading slot 6 as Loading.
			Tile placed = Ui(() => { Control.ProcessKey(Keys.Enter); return Control.GetTile(6); });
			Assert.Equal(StateTile.Type.Loading, Ui(() => ((StateTile)placed).State));
			Assert.Equal(tileId, Ui(() => placed.TileDescriptionPath));
			Settle();
			// EndDownload accepts either outcome, an installed tile or the error message.
			EndDownload(6, tileId);
		}

		[Fact]
		public void AddTile_EnterOnACategoryPutsTheHighlightOnItsRow()
		{
			OpenMenu(TabControl.ADD_TILE_TAB);
			GalleryCanvas canvas = (GalleryCanvas)Field(CurrentTab, "_scrollingCanvas");
			GalleryIterator it = Ui(() => GalleryBuilder.getInstance().getGallery().Root.getIterator());
			// The probe runs on a clone so that checking for a previous node does not move the
			// real iterator.
			while (Ui(() => it.clone().MovePrev()))
				Key(Keys.Up);
			if (Ui(() => it.Current.Collapsed))
				Key(Keys.Right);
			// Down to the last category, then Enter: it opens, and the first one closes above it.
			while (Ui(() => it.clone().MoveNext()))
				Key(Keys.Down);
			// Enter on the last category opens it.
			Key(Keys.Enter);
			Assert.True(Ui(() => it.Current.Category && it.Current.Expanded));
			ValsaVio.Client.Path highlight = (ValsaVio.Client.Path)Field(canvas, "_highlight");
			Drawable row = Ui(() => it.Current.getDrawable());
			Drawable gallery = (Drawable)Field(canvas, "_galleryDrawable");
			// The highlight sits at the row's y plus the gallery's scroll offset, so it stays on
			// the row even when the gallery has scrolled.
			Assert.Equal(Ui(() => row.y + gallery.OffsetY), Ui(() => highlight.y));
			CloseMenu();
		}

		[Fact]
		public void AddTile_SearchShowsTheMatchesOrNoTilesFound()
		{
			OpenMenu(TabControl.ADD_TILE_TAB);
			AddTileTab tab = (AddTileTab)CurrentTab;
			Text box = (Text)Field(tab, "_search_box");
			Gallery gallery = Ui(() => GalleryBuilder.getInstance().getGallery());
			// The name is taken from the gallery list's second entry, and it is searched in upper
			// case to show that case is ignored.
			string name = Ui(() => ((GalleryNode)((ArrayList)Field(gallery, "_gallery_list"))[1]).Name);

			Ui(() => { box.text = name.ToUpper(); tab.OnGoButton(null); return 0; });
			Settle();
			// A search with matches attaches the clear-results group, keeps the no-tiles text
			// detached, and leaves the focus on the list.
			Assert.NotNull(Ui(() => ((Group)Field(tab, "_clear_results")).parent));
			Assert.Null(Ui(() => ((Group)Field(tab, "_no_tiles_text")).parent));
			Assert.Equal("scrolling-canvas", Ui(() => Menu.Focus.id));
			Key(Keys.Right);
			Key(Keys.Down);
			Assert.Equal(name, Ui(() => gallery.Root.getIterator().Current.Name));

			// With no matches the focus moves to the clear button and Down keeps it there; Enter
			// clears the results and returns the focus to the list.
			Ui(() => { box.text = "no such tile"; tab.OnGoButton(null); return 0; });
			Settle();
			Assert.NotNull(Ui(() => ((Group)Field(tab, "_no_tiles_text")).parent));
			Assert.Equal("clear-button", Ui(() => Menu.Focus.id));
			Key(Keys.Down);
			Assert.Equal("clear-button", Ui(() => Menu.Focus.id));
			Key(Keys.Enter);
			Assert.Null(Ui(() => ((Group)Field(tab, "_clear_results")).parent));
			Assert.Equal("scrolling-canvas", Ui(() => Menu.Focus.id));
			CloseMenu();
		}

		[Fact]
		public void Inbox_ListsTheMessageAndDeleteMovesItToDeleted()
		{
			string id = AddInboxMessage("inboxtest", "weather");
			OpenMenu(TabControl.INBOX_TAB);
			TileListCanvas list = (TileListCanvas)CurrentTab.ScrollingCanvas;
			Assert.Contains(id, Ui(() => MessageIds(list)));
			// The count taken before deleting lets the test check that exactly one item left the
			// list.
			int count = Ui(() => list.Tiles.Count);
			SelectListItem(list, id);
			Key(Keys.Enter);
			Assert.IsType<ZeroMenuDetail>(Ui(() => Menu.CurrentDisplay));
			// Key 2 in the detail asks to delete and shows a message; key 1 confirms, and the tab
			// control comes back.
			Key(Keys.D2);
			Assert.Equal("MessageView", ViewName);
			Key(Keys.D1);
			Assert.IsType<TabControl>(Ui(() => Menu.CurrentDisplay));
			Assert.Equal(count - 1, Ui(() => list.Tiles.Count));
			Assert.DoesNotContain(id, Ui(() => ListValues("conversations/inbox-list")));
			Assert.Contains(id, Ui(() => ListValues("conversations/deleted-list")));
			Assert.Contains(id, Ui(() => MessageIds((TileListCanvas)Tab(TabControl.DELETED_TAB).ScrollingCanvas)));
			CloseMenu();
		}

		static int BackgroundOf(Canvas canvas)
		{
			// The cast assumes the canvas is painted with a SolidBrush.
			return Ui(() => ((System.Drawing.SolidBrush)canvas.Brush).Color.ToArgb());
		}

		[Fact]
		public void ZeroMenu_SearchLabelAndInboxMessageStandOutFromTheirCanvas()
		{
			string id = AddInboxMessage("colourtest", "clock");
			OpenMenu(TabControl.INBOX_TAB);
			// The Add Tile tab's search canvas can be read while Inbox is current, because a
			// TabItem exists for every tab.
			Canvas search = (Canvas)Field(Tab(TabControl.ADD_TILE_TAB), "_searchCanvas");
			Text label = Ui(() => (Text)((Group)search.ChildrenReference.Find(c => c is Group)).ChildrenReference.Find(c => c is Text));
			Assert.Equal("Search", Ui(() => label.text));
			Assert.NotEqual(BackgroundOf(search), Ui(() => label.textColor.NativeColor.ToArgb()));
			TileListCanvas list = (TileListCanvas)CurrentTab.ScrollingCanvas;
			SelectListItem(list, id);
			Text message = (Text)Field(list, "_messageText");
			// "Try this" is the text that AddInboxMessage writes into the message.
			Assert.Equal("Try this", Ui(() => message.text));
			Assert.NotEqual(BackgroundOf((Canvas)Field(list, "_messageCanvas")), Ui(() => message.textColor.NativeColor.ToArgb()));
			CloseMenu();
		}

		[Fact]
		public void Deleted_GetRestoresTheTileIntoTheChosenSlot()
		{
			string id = AddInboxMessage("deletedtest", "news");
			// These two calls move the message from the inbox list to the deleted list in the
			// store before the menu opens.
			InboxMessageManager.RemoveInboxMessage(id);
			InboxMessageManager.AddToList("/deleted", id);
			OpenMenu(TabControl.DELETED_TAB);
			TileListCanvas list = (TileListCanvas)CurrentTab.ScrollingCanvas;
			SelectListItem(list, id);
			Key(Keys.Enter);
			Assert.IsType<ZeroMenuDetail>(Ui(() => Menu.CurrentDisplay));
			Key(Keys.D1);
			WaitFor(() => Control.ActiveViewName == "ZeroMenuView" && Menu.CurrentDisplay is ZeroMenuGrid && Menu.CurrentDisplay.Parent != null, "the slot grid");
			Settle();
			// centre, then left into slot 6, then left into slot 5
			Key(Keys.Left);
			Key(Keys.Left);
			Tile placed = Ui(() => { Control.ProcessKey(Keys.Enter); return Control.GetTile(5); });
			Assert.Equal(StateTile.Type.Loading, Ui(() => ((StateTile)placed).State));
			Assert.Equal("news", Ui(() => placed.TileDescriptionPath));
			Settle();
			EndDownload(5, "news");
		}

		// ---- helpers ----

		static ValsaVioForm Form
		{
			// Reading UiCoreTests' own static field means both classes drive the same form.
			get { return (ValsaVioForm)typeof(UiCoreTests).GetField("_form", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null); }
		}

		static ValsaVioControl Control { get { return Form.ValsaVioControl; } }

		static void Start()
		{
			// UiCoreTests.Start returns at once once the form exists, so every test can call it.
			typeof(UiCoreTests).GetMethod("Start", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
		}

		/// <summary>
		/// Form.Invoke runs f on the form's thread and hands back its result.
		/// </summary>
		static T Ui<T>(Func<T> f) { return (T)Form.Invoke(f); }

		static void WaitFor(Func<bool> condition, string what)
		{
			// It tries 400 times at 50 ms apart, about 20 seconds, and then fails with the text in
			// what.
			for (int i = 0; i < 400; i++) {
				if (Ui(condition))
					return;
				Thread.Sleep(50);
			}
			Assert.True(false, "timed out waiting for " + what);
		}

		static void Settle()
		{
			// The second pass catches a transition or activity that work during the 100 ms pause
			// started.
			for (int i = 0; i < 2; i++) {
				WaitFor(() => !Control.InTransition && Control.Activities.Count == 0, "the transition to end");
				Thread.Sleep(100);
			}
		}

		static void Key(Keys key)
		{
			Ui(() => { Control.ProcessKey(key); return 0; });
			Settle();
		}

		static string ViewName { get { return Ui(() => Control.ActiveViewName); } }

		static object Field(object o, string name)
		{
			// It looks only at the runtime type's own fields, not at base types; a missing field
			// ends in a NullReferenceException.
			return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
		}

		/// <summary>
		/// The cast holds only while the zero menu view is the active view.
		/// </summary>
		static ZeroMenuNode Menu { get { return Ui(() => ((ZeroMenuView)Control.ActiveView).Node); } }

		static TabControl Tabs { get { return Ui(() => Control.ZeroMenuTabControl); } }

		/// <summary>
		/// _tabItems is indexed by the same TabControl tab constants that CurrentIndex reports.
		/// </summary>
		static TabItem Tab(int index) { return Ui(() => ((TabItem[])Field(Tabs, "_tabItems"))[index]); }

		static TabItem CurrentTab { get { return Tab(Tabs.CurrentIndex); } }

		/// <summary>Opens the zero menu from the zoom space (key 0) and brings up the tab.</summary>
		static void OpenMenu(int tab)
		{
			Start();
			// Key 0 opens the menu from the zoom space, so the test returns there first.
			Ui(() => { Control.PopToZoomSpaceView(); return 0; });
			Settle();
			Key(Keys.D0);
			WaitFor(() => Control.ActiveViewName == "ZeroMenuView" && Control.ZeroMenuTabControl != null, "the zero menu");
			Settle();
			// the menu node outlives the view: a test that failed may have left a detail or grid
			if (!Ui(() => Menu.CurrentDisplay is TabControl)) {
				Ui(() => { Menu.DisplayTabControl(); return 0; });
				Settle();
			}
			// Starting from Add Tile every time fixes which way each tab lies.
			if (Tabs.CurrentIndex != TabControl.ADD_TILE_TAB) {
				Ui(() => { Tabs.MoveToTab(TabControl.ADD_TILE_TAB); return 0; });
				Settle();
			}
			if (tab == TabControl.ADD_TILE_TAB)
				return;
			// with the close button focused, left and right go to the next tab
			Ui(() => { Menu.Focus = Menu.CloseButton; return 0; });
			// Exit is reached going left, like the tabs before Add Tile; every other tab is
			// reached going right.
			Keys key = tab < TabControl.ADD_TILE_TAB || tab == TabControl.EXIT_TAB ? Keys.Left : Keys.Right;
			while (Tabs.CurrentIndex != tab)
				Key(key);
		}

		static void CloseMenu()
		{
			Key(Keys.D0);
			WaitFor(() => Control.ActiveViewName == "ZoomSpaceView", "the zoom space");
			Settle();
		}

		/// <summary>
		/// Waits for the download into the (empty) slot to end: the tile installed, or (no server)
		/// the slot still empty and the error message, which is dismissed.
		/// </summary>
		static void EndDownload(int slot, string tileId)
		{
			// The wait ends once the slot no longer holds a StateTile in the Loading state.
			WaitFor(() => !(Control.GetTile(slot) is StateTile && ((StateTile)Control.GetTile(slot)).State == StateTile.Type.Loading), "the download to end");
			Settle();
			// When the error message is shown, the slot must still hold the empty tile id, and
			// Enter dismisses the message.
			if (ViewName == "MessageView") {
				Assert.Equal(TileMapping.TILE_ID_EMPTY_TILE, Ui(() => TileListMapping.GetTile(slot).id));
				Key(Keys.Enter);
			} else {
				Assert.Equal(tileId, Ui(() => Control.GetTile(slot).id));
			}
			Assert.Equal("ZoomSpaceView", ViewName);
		}

		static List<string> MessageIds(TileListCanvas list)
		{
			List<string> ids = new List<string>();
			foreach (TileSummary t in list.Tiles)
				ids.Add(t.MessageID);
			return ids;
		}

		static List<string> ListValues(string listKey)
		{
			List<string> values = new List<string>();
			IStorageProvider list = ClientStore._Root.FindKey(listKey);
			foreach (string key in list.GetSubItemKeys())
				values.Add(list.FindKey(key).Value as string);
			return values;
		}

		static void SelectListItem(TileListCanvas list, string messageId)
		{
			WaitFor(() => {
				// Each WaitFor round checks the current item and otherwise moves down one, so the
				// list is walked for up to 400 moves.
				if (((TileSummary)list.Tiles[(int)Field(list, "_currentTile")]).MessageID == messageId)
					return true;
				list.MoveDown();
				return false;
			}, "the message in the list");
			Settle();
		}

		/// <summary>
		/// Puts an inbox message for the tile into the store the way the inbox service does: its
		/// message.xml and images in the message's folder, then the inbox list.
		/// </summary>
		static string AddInboxMessage(string id, string tileId)
		{
			Start();
			// Backslashes in the store path become slashes before the message folder,
			// conversations/messages/<id>, is made.
			string dir = Path.Combine(ClientStore.RootStorePath.Replace('\\', '/'), "conversations/messages/" + id);
			Directory.CreateDirectory(dir);
			// The same image is copied in as both the thumbnail and the quarter image.
			string png = Path.Combine(UiCoreTests.FindInitialStore(), "UI/Common/Cancel-Rest.png");
			File.Copy(png, Path.Combine(dir, "thumb.png"), true);
			File.Copy(png, Path.Combine(dir, "quarter.png"), true);
			string file = Path.Combine(dir, "message.xml");
			// The recipient is "uicore", the user id that Start stores, and the text is the one
			// the colour test checks.
			File.WriteAllText(file, "<message><msg_type value=\"1\"/><tile_id value=\"" + tileId + "\"/><msg_id value=\"" + id + "\"/>" +
				"<user value=\"friend\"/><to value=\"uicore\"/><date value=\"2026-12-01 10:00:00\"/><text value=\"Try this\"/>" +
				"<name value=\"" + tileId + "\"/><desc value=\"A tile\"/><desc_long value=\"A tile to try\"/><tile_type value=\"full\"/>" +
				"<version value=\"1\"/><thumb type=\"bitmap\" src=\"thumb.png\"/><quarter type=\"bitmap\" src=\"quarter.png\"/></message>");
			// The third argument is true, and the call must report success.
			Assert.True(InboxMessageManager.AddMessageToStore(file, id, true));
			return id;
		}
	}
}
