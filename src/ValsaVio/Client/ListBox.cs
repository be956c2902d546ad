/*
 * Editable text field with a dropdown that keeps a list of unique item strings and, while editing,
 * shows a ListView of the items that start with the typed text. Turning editing on builds the list
 * through UpdateSuggestion, key releases refilter it, and arrow keys move focus into it. Choosing
 * a row goes through OnListViewAction, which sets the text and turns editing off. When
 * allowUserItem is false, key presses that would leave the text matching no item prefix are
 * swallowed, and leaving editing replaces text that is not exactly an item. The three dropdown
 * bitmaps are static and loaded by the first list box; RecomputeBounds sizes the control to its
 * widest entry plus the dropdown image.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

using GARREREN.LORRILIO.PocketPiccolo;
using GARREREN.LORRILIO.PocketPiccolo.Util;
using ValsaVio.Runtime.Interop;

namespace ValsaVio.Client
{
	/// <summary>
	/// Summary description for ListBox.
	/// </summary>
    [ScriptExport()]
    public class ListBox : Text
    {
        #region ListBoxDir enum
        /// <summary>
        /// The side of the text box the popup opened on; it decides whether Up or Down moves into
        /// the list.
        /// </summary>
        private enum ListBoxDir
        {
            Above, 
            Below
        }
        #endregion ListBoxDir enum

        #region Constructor and Init Code

        /// <summary>
        /// _initialized is set last, so RecomputeBounds does nothing until the items list and the
        /// dropdown images it reads exist.
        /// </summary>
        internal ListBox()
        {
            _items = new ArrayList();
            inputMode = InputMode.t9;
            editable = true;
            InitializeImages();
            _initialized = true;
        }

        internal void InitializeImages()
        {
            // The bitmaps are static, so only the first list box loads them; the check looks at
            // the first image only.
            if (_dropdownImage == null)
            {
                string prefix = "/UI/Common/";
                StorageNode store = ValsaVioControl.Store;
                _dropdownImage = store.BitmapItem(prefix + "Dropdown");
                _dropdownFocusedImage = store.BitmapItem(prefix + "Dropdown-Focused");
                _dropdownDisabledImage = store.BitmapItem(prefix + "Dropdown-Disabled");
            }
        }

        #endregion Constructor and Init Code

        #region Private goo

        /// <summary>
        /// Drops carriage returns, line feeds and tabs and keeps everything else in order;
        /// "a\tb\r\n" becomes "ab".
        /// </summary>
        private string RemoveBadChars(string item)
        {
            System.Text.StringBuilder result = new System.Text.StringBuilder();
            foreach (char c in item)
            {
                switch (c)
                {
                    case '\r': case '\n': case '\t': break;
                    default: result.Append(c); break;
                }
            }
            return result.ToString();
        }

        // Returns the index in the list of the first item that's a case insenstive prefix match. 
        // -1 if no match was found.
        internal int FindString(string s)
        {
            int i = 0;
            string lcs = s.ToLower();
            foreach (string item in _items)
            {
                if (item.ToLower().StartsWith(lcs))
                    return i;
                i++;
            }
            return -1;
        }

        #endregion Private goo

        #region For editing

        protected override bool AutoEditOnFocus
        {
            // If editable, always leave listbox editable after losing focus...
            get { return false; }
        }

        protected override bool ShowSIPOnFocus
        {
            get { return false; }
        }

        /// <summary>
        /// Each click toggles editing on or off.
        /// </summary>
        protected override void EditingOnClick()
        {
            Editing = !Editing;
        }

        internal override bool Editing
        {
            set
            {
                // With no tile, the change is ignored.
                if (null == this.tile) return;
                
                if (value)
                {
                    // Base editing starts first; the text at this moment is kept so it can be
                    // restored later.
                    base.Editing = value;
                    
                    _origText = text;

                    _textBox.KeyUp += new KeyEventHandler(textBox_KeyUp);

                    UpdateSuggestion();

                    // Text that prefixes no item is fully selected, so the first keystroke
                    // replaces it.
                    if (FindString(text) == -1)
                        _textBox.SelectAll();
                }
                else 
                {
                    if (_listView != null)
                    {
                        //  reset to a valid value. 
                        // There are cases where listview is null (happens when choose an option from a pie)...
                        // no need to do this  (pie from top tile & bottom tile;  filamentListBox choose email/email-multipart at bottom tile)
                        if (!_allowUserItem)
                        {
                            // Only changed text is checked. Text that equals no item becomes the
                            // first row of the list, or the original text if the list is empty; an
                            // exact item is read back from the list. Example: with items Red and
                            // Rose, typing "R" shows both rows, so the text becomes "Red".
                            if (_origText != text)
                            {
                                int si = selectedIndex;
                                if (si == -1)
                                {

                                    //test for not found.


                                    if (_listView.Items.Count > 0)
                                        text = _listView.Items[0].Text;
                                    else
                                        text = _origText;
                                }
                                else
                                    text = getItem(si);
                            }
                        }
                        // The popup is removed and forgotten before base editing ends, so the next
                        // editing session builds a new one.
                        clientControl.Controls.Remove(_listView);
                        _listView = null;
                    }
                    

                    base.Editing = value;
                }
            }
        }

        protected override void textBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (_textBox != null)
            {
                base.textBox_KeyPress(sender, e);
                // Event Handler for ListBox.textBox.OnKeyPressEvent
                int index = _textBox.SelectionStart;
                string currText = text;
                // Predicts the text the key would produce. Backspace removes the selection or the
                // character before the caret; any other key replaces the selection or is inserted
                // at the caret. Example: with the single item "Blue" and text "Bl" with the caret
                // at 2, pressing 'x' predicts "Blx", which matches no item and is rejected.
                if (e.KeyChar == '\b')
                {
                    if (_textBox.SelectionLength > 0)
                        currText = currText.Substring(0, _textBox.SelectionStart) +
                            currText.Substring(_textBox.SelectionStart + _textBox.SelectionLength);
                    else if (index > 0)
                        currText = currText.Substring(0, index - 1) + currText.Substring(index);
                }
                else if (_textBox.SelectionLength > 0)
                    currText = currText.Substring(0, _textBox.SelectionStart) + e.KeyChar +
                        currText.Substring(_textBox.SelectionStart + _textBox.SelectionLength);
                else
                    currText = currText.Substring(0, index) + e.KeyChar + currText.Substring(index);

                // Setting Handled keeps the text box from taking the key; a backspace at the start
                // with nothing selected predicts unchanged text and is allowed whenever that text
                // still matches.
                if (!_allowUserItem && FindString(currText) == -1)
                    e.Handled = true;
            }
        }



        // Lazily creates, updates the prefix
        protected void UpdateSuggestion()
        {
            // Without a tile, nothing is built.
            if (null == this.tile) return;
            bool createdNewList = false;

            #region Create ListView
            if (_listView == null)
            {
                _listView = new System.Windows.Forms.ListView();

                _listView.BackColor = background != null && background.NativeBrush != null ? 
                    ((SolidBrush)background.NativeBrush).Color : Color.White;
                _listView.ForeColor = textColor.NativeColor;
                _listView.View = System.Windows.Forms.View.Details;
                _listView.HeaderStyle = ColumnHeaderStyle.None;

                _listView.Font = font.NativeFont;
                // determine longest text
                int lcw = 0;    // lcw = longest column width
                // Column width is the widest item measured with four trailing spaces, capped at
                // the control width minus 4.
                foreach (string s in _items)
                {
                    SizeF ss = ClientUtil.MeasureString(s + "    ", _listView.Font);
                    lcw = (int)ss.Width > lcw ? (int)ss.Width : lcw;
                }

                int width = Math.Min(((int)Width - 4), lcw);
                _listView.Columns.Add("Name", width, HorizontalAlignment.Left);

                // Fixed height of 85 pixels. The list goes below when the text box's top lies in
                // the upper half of the screen, otherwise above it.
                int height = 85;
                // Decide whether we have room to put in below or better to put above text box
                if (_textBox.Bounds.Y < clientControl.ScreenDim.Height / 2)
                {
                    _listBoxDir = ListBoxDir.Below;
                    _listView.Bounds = new Rectangle(_textBox.Bounds.X, _textBox.Bounds.Y + _textBox.Height + 1, (int)Width, height);
                }
                else
                {
                    _listBoxDir = ListBoxDir.Above;
                    _listView.Bounds = new Rectangle(_textBox.Bounds.X, 0, (int)Width, height);
                    // For a list above, the first assignment fixes the height and the second puts
                    // the list's bottom one pixel above the text box; a text box at Y 200 gives a
                    // list at Y 114.
                    _listView.Bounds = new Rectangle(_textBox.Bounds.X, _textBox.Bounds.Y - _listView.Height - 1, (int)Width, _listView.Height);
                }
                _listView.KeyDown += new KeyEventHandler(listView_KeyDown);
                _listView.GotFocus += new EventHandler(listView_GotFocus);
                _listView.LostFocus += new EventHandler(_listView_LostFocus);

                createdNewList = true;
            }
            #endregion Create ListView

            #region Repopulate ListView

            // A newly created list shows every item; later calls show only items that start with
            // the current text, ignoring case.
            _listView.Items.Clear();
            string ltext = text.ToLower();
            foreach (string s in _items)
                if (createdNewList || s.ToLower().StartsWith(ltext))
                    _listView.Items.Add(new ListViewItem(s));

            #endregion Repopulate ListView

            #region Show ListView and focus on it
            if (createdNewList)
            {
                clientControl.Controls.Add(_listView);
                // Index 0 is the top of the WinForms z-order, so a list below is drawn over the
                // controls under the text box.
                if (_listBoxDir == ListBoxDir.Below)
                    clientControl.Controls.SetChildIndex(_listView, 0);

                if (_listBoxDir == ListBoxDir.Below && _listView.Items.Count > 0)
                    _listView.EnsureVisible(_listView.Items.Count - 1);

                // The list takes focus only when there are items; otherwise focus stays in the
                // text box.
                _textBox.Focus();
                // Only focus if we actually have any items in the list.
                if (_items.Count > 0)
                    _listView.Focus();

                // The cached delegate is the one _listView_SelectedIndexChanged later removes.
                _listView.SelectedIndexChanged += ListViewSelectedIndexChangedHandler;
            }
            #endregion Show ListView and focus on it
        }

        private EventHandler listViewSelectedIndexChangedHandler = null;
        private EventHandler ListViewSelectedIndexChangedHandler
        {
            get
            {
                if (listViewSelectedIndexChangedHandler == null)
                    listViewSelectedIndexChangedHandler = new EventHandler(_listView_SelectedIndexChanged);
                return listViewSelectedIndexChangedHandler;
            }
        }

        /// <summary>
        /// True while a selection change comes from arrow keys, so that change only moves the
        /// highlight instead of committing a choice.
        /// </summary>
        bool inKeyHandler = false;
        private void _listView_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Events with no selection are ignored. A change not caused by arrow keys, such as a
            // tap, unsubscribes first, so no later change on this list commits again, and then
            // commits the row; the flag is cleared after any selection.
            if (_listView.SelectedIndices.Count > 0)
            {
                if (!inKeyHandler)
                {

                    _listView.SelectedIndexChanged -= ListViewSelectedIndexChangedHandler;
                    OnListViewAction();
                }
                inKeyHandler = false;
            }
        }

        private void _listView_LostFocus(object sender, EventArgs e)
        {
            // Records whether the popup holds keyboard focus for the client control.
            clientControl.EditingText = false;
        }

        private void listView_GotFocus(object sender, EventArgs e)
        {
            if (_listView != null)
                clientControl.EditingText = true;
        }

        private void textBox_KeyUp(object sender, KeyEventArgs e)
        {
            bool ignoreEvent = false;
            // The arrow and Enter handling applies on every platform except Win32NT; there every
            // key release refilters while editing.
            if (PlatformDetector.Platform != Platform.Win32NT)
            {
                // The items are null until the list exists; the cases below rebuild it first.
                ListView.ListViewItemCollection lview_items = _listView != null ? _listView.Items : null;

                switch (e.KeyCode)
                {
                    // Right is not marked as ignored, so it refilters like any other key.
                    case Keys.Right:
                        {
                            break;
                        }
                    case Keys.Up:
                        {
                            // Up enters only a list shown above. It builds the list if missing,
                            // highlights the last row, which is the one next to the text box, and
                            // focuses it; Up never refilters.
                            if (_listBoxDir == ListBoxDir.Above)
                            {
                                inKeyHandler = true;
                                if (_listView == null)
                                    UpdateSuggestion();
                                if (_listView != null) lview_items = _listView.Items;
                                if (lview_items != null && lview_items.Count > 0)
                                {
                                    ListViewItem lvi = lview_items[lview_items.Count - 1];
                                    lvi.Focused = true;
                                    lvi.Selected = true;
                                    _listView.Focus();
                                }
                            }
                            ignoreEvent = true;
                            break;
                        }
                    case Keys.Down:
                        {
                            // Down mirrors Up for a list shown below and highlights the first row.
                            if (_listBoxDir == ListBoxDir.Below)
                            {
                                inKeyHandler = true;
                                if (_listView == null)
                                    UpdateSuggestion();
                                if (_listView != null) lview_items = _listView.Items;
                                if (lview_items != null && lview_items.Count > 0)
                                {
                                    ListViewItem lvi = lview_items[0];
                                    lvi.Focused = true;
                                    lvi.Selected = true;
                                    _listView.Focus();
                                }
                            }
                            ignoreEvent = true;
                            break;
                        }
                    // Enter does not refilter.
                    case Keys.Enter:
                        ignoreEvent = true;
                        break;
                }
            }
            if (!ignoreEvent && Editing)
            {
                UpdateSuggestion();
            }
        }

        /// <summary>
        /// Takes the text of the first selected row, if any. Turning editing off then checks that
        /// text and closes the popup before DoAfterOnClick runs.
        /// </summary>
        private void OnListViewAction()
        {
            if (_listView.SelectedIndices.Count > 0)
                text = _listView.Items[_listView.SelectedIndices[0]].Text;

            Editing = false;
            DoAfterOnClick();
        }

        private void listView_KeyDown(object sender, KeyEventArgs e)
        {
            // Marking arrow keys here makes the selection change they cause count as navigation.
            if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down)
                inKeyHandler = true;
            switch (e.KeyCode)
            {
                // Enter and Escape both commit through the same path, so Escape keeps a
                // highlighted row rather than discarding it.
                case Keys.Enter:
                case Keys.Escape:
                    OnListViewAction();
                    break;
            }
        }

        #endregion For editing

        #region Overrides
 
        protected override void InternalUpdateBounds(float x, float y, float width, float height)
        {
            base.InternalUpdateBounds(x, y, width, height);
            // The text area is the width minus the dropdown image and a 1-pixel separator; 100
            // wide with a 16-wide image leaves 83.
            TextBounds = new RectangleF(0.0f, 0.0f, width - _dropdownImage.Width - 1, height);
        }

        protected override void RecomputeBounds()
        {
            // Does nothing before construction finishes or in manual mode; without a usable font
            // the size becomes 0 by 0.
            if (_initialized && boundsMode != BoundsMode.manual)
            {
                if (null == font || font.NativeFont == null) SetBounds(X, Y, 0, 0);
                else
                {
                    // The 1-by-1 bitmap only supplies a Graphics to measure with.
                    Bitmap bogusBitmap = new Bitmap(1, 1); // dont ask.
                    Graphics measureGraphics = Graphics.FromImage(bogusBitmap);
                    float w = 0.0f;
                    float h = _dropdownImage.Height;
                    // Width is that of the widest of the current text and all items; height is the
                    // tallest of those and the dropdown image.
                    SizeF measure = GARREREN.LORRILIO.PocketPiccolo.Util.PUtil.MeasureString(measureGraphics,
                        text, font.NativeFont);
                    w = measure.Width;
                    h = measure.Height > h ? measure.Height : h;

                    foreach (string item in _items)
                    {
                        measure = GARREREN.LORRILIO.PocketPiccolo.Util.PUtil.MeasureString(measureGraphics,
                            item, font.NativeFont);
                        w = measure.Width > w ? measure.Width : w;
                        h = measure.Height > h ? measure.Height : h;
                    }

                    measureGraphics.Dispose();
                    bogusBitmap.Dispose();

                    w = w + 6; // Padding on the left and right
                    
                    float width = this.width;
                    float height = this.height;

                    // Only the dimensions the bounds mode makes automatic change. Example: a
                    // widest entry of 50 becomes 56 after padding, and a 16-wide image gives a
                    // width of 73.
                    if (BoundsMode.auto == boundsMode || BoundsMode.autoWidth == boundsMode) 
                        width = w + _dropdownImage.Width + 1; // One extra pixel to have a line display between listbox text and dropdown bitmaps.
                    if (BoundsMode.auto == boundsMode || BoundsMode.autoHeight == boundsMode)
                        height = h;

                    SetBounds(X, Y, width, height);
                }
            }
        }

        protected override void Paint(PPaintContext paintContext)
        {
            base.Paint(paintContext);

            Bitmap bitmap;
            // Disabled wins over focus; the image is drawn at the right edge, aligned to the top.
            if (enabled)
                if (hasFocus)
                    bitmap = (Bitmap)_dropdownFocusedImage.Bitmap;
                else
                    bitmap = (Bitmap)_dropdownImage.Bitmap;
            else
                bitmap = (Bitmap)_dropdownDisabledImage.Bitmap;

            paintContext.Graphics.DrawImage(bitmap, X + Width - bitmap.Width, Y);
        }

        protected override int CalcEditingOffsetX()
        {
            // Unlike the default behavior, we don't want editable items to look
            // different when they're selected (at least for now)--the visual cue for
            // them being editable is the dropdown arrow. And we only want to adjust
            // the offsets if we're in a fixed-width listbox.
            bool isFixed = BoundsMode.manual == boundsMode || BoundsMode.autoHeight == boundsMode;
            return (editable && isFixed) ? DeviceConstants.LISTBOX_EDITING_XOFFSET : 0;
        }

        protected override int CalcEditingOffsetY()
        {
            return 0;
        }

        #endregion Overrides

        #region YMap

        /// <summary>
        /// When false, typing and leaving editing keep the text to item values.
        /// </summary>
        [ScriptExport()]
        public bool allowUserItem
        {
            get { return _allowUserItem; }
            set { _allowUserItem = value; OnChange(); }
        }

        /// <summary>
        /// Unique strings without CR, LF or tab, kept sorted while _sorted is set.
        /// </summary>
        ArrayList _items;
        bool _allowUserItem;

        /// <summary>
        /// Exists only while editing; null otherwise.
        /// </summary>
        private ListView _listView;
        ListBoxDir _listBoxDir;
        /// <summary>
        /// Text at the start of editing, restored when an unlisted value is left and the list is
        /// empty.
        /// </summary>
        string _origText;

        [ScriptExport()]
        public void addItem(string item)
        {
            // Cleaning happens before the duplicate test, so "Red\n" added after "Red" is ignored.
            // The test is exact, so "red" and "Red" are both kept.
            item = RemoveBadChars(item);
            if (!_items.Contains(item))
            {
                _items.Add(item);
                if (_sorted) _items.Sort();
                RecomputeBounds(); OnChange();
            }
        }

        [ScriptExport()]
        public void insertItem(int index, string item)
        {
            item = RemoveBadChars(item);
            if (!_items.Contains(item))
            {
                // ArrayList.Insert throws for an index outside 0..Count; in a sorted list, the
                // sort that follows discards the position.
                _items.Insert(index, item);
                if (_sorted) _items.Sort();
                RecomputeBounds(); OnChange();
            }
        }

        [ScriptExport()]
        public void removeItem(string item)
        {
            // Removes the first exact match and does nothing when there is none.
            _items.Remove(item);
            RecomputeBounds();
            OnChange();
        }

        [ScriptExport()]
        public void removeAllItems()
        {
            _items.Clear();
            RecomputeBounds();
            OnChange();
        }

        [ScriptExport()]
        public int getNumItems()
        {
            return _items.Count;
        }

        [ScriptExport()]
        public string getItem(int index)
        {
            // An out-of-range index returns null instead of throwing.
            if (index >= 0 && index < _items.Count)
                return (string)_items[index];
            else
                return null;
        }

        // returns a -1 if not selected index
        [ScriptExport()]
        public int selectedIndex
        {
            get
            {
                // An exact, case-sensitive comparison with the text: "red" against the item "Red"
                // gives -1.
                int retVal = -1;
                for (int i = 0; i < _items.Count; i++)
                {
                    if (_items[i].Equals(text))
                    {
                        retVal = i;
                        break;
                    }
                }
                return retVal;
            }
        }
        bool _sorted;
        [ScriptExport()]
        public bool sorted
        {
            get { return _sorted; }
            set
            {
                // Turning sorting on sorts at once; turning it off keeps the current order, and
                // new items are appended.
                _sorted = value;
                if (_sorted)
                {
                    _items.Sort();
                    OnChange();
                }
            }
        }

        bool _initialized = false;

        /// <summary>
        /// Shared by all list boxes and loaded by the first call to InitializeImages.
        /// </summary>
        static private ZZBitmap _dropdownImage = null;
        static private ZZBitmap _dropdownFocusedImage = null;
        static private ZZBitmap _dropdownDisabledImage = null;

        #endregion  YMap
    }
}
