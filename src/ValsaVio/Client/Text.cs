/*
 * Shows a string as a drawable, lays it out into wrapped lines, and, when asked, places a native
 * TextBox over it so the user can edit it. Setting text stores it, marks the layout stale and
 * recomputes bounds, which can resize the drawable to fit the text depending on boundsMode. A
 * change is raised only when the new text differs from the previous value. Paint picks background,
 * text and border colors from the enabled, focus and editable state, rebuilds a stale layout and
 * draws each line. While the TextBox exists, reads and writes of text go to the box, and closing
 * it copies the text back. A static field records the one text being edited so panning can close
 * and reopen it, and an optional storage-node binding keeps text and node value in step.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using ValsaVio.Diagnostics;
using GARREREN.LORRILIO.PocketPiccolo.Util;
using System.Text;
using System.Collections;
using System.Runtime.InteropServices;
using ValsaVio.Runtime.Interop;

namespace ValsaVio.Client
{
    [ScriptExport]
    public class Text : Drawable
    {
        #region Private fields
        // Data structures for layout
        public class Line
        {
            /// <summary>
            /// X comes from ComputeLineAlignment, so it is 0 for left alignment, and Y is the
            /// line's top, stepped by lineHeight for each line that ComputeWrappedLayout adds. Both
            /// are relative to the text area, and Paint adds the drawable's position.
            /// </summary>
            public string Text;
            public float X;
            public float Y;

            public Line(string text, float x, float y)
            {
                this.Text = text;
                this.X = x;
                this.Y = y;
            }
        }

        /// <summary>
        /// The committed text. While a TextBox exists the live value is in the box, and it is
        /// copied back here only when editing ends.
        /// </summary>
        private string _text;
        /// <summary>
        /// Drives focusability, whether clicks and focus open the editor, the border, and the extra
        /// padding in RecomputeBounds.
        /// </summary>
        private bool _editable;
        /// <summary>
        /// Custom text brushes for the normal, focused and disabled states. Paint reads them only
        /// while _useDefaultTextColor is false, and any of the three color setters clears that
        /// flag.
        /// </summary>
        private System.Drawing.SolidBrush _textBrush = Text.DEFAULT_TEXT_BRUSH;
        private System.Drawing.SolidBrush _textBrushFocused = Text.DEFAULT_TEXT_BRUSH_FOCUSED;
        private System.Drawing.SolidBrush _textBrushDisabled = Text.DEFAULT_TEXT_BRUSH_DISABLED;
        private bool _useDefaultTextColor = true;
        /// <summary>
        /// The background fields start from DEFAULT_BACKGROUND_BRUSH, which is null, so a custom
        /// background that is never set paints no fill.
        /// </summary>
        private System.Drawing.SolidBrush _bgndBrush = Text.DEFAULT_BACKGROUND_BRUSH;
        private System.Drawing.SolidBrush _bgndBrushFocused = Text.DEFAULT_BACKGROUND_BRUSH;
        private System.Drawing.SolidBrush _bgndBrushDisabled = Text.DEFAULT_BACKGROUND_BRUSH;
        private bool _useDefaultBackgroundBrush = true;
        /// <summary>
        /// Custom border pens. Paint uses them only for editable text and only while
        /// _useDefaultBorderPen is false.
        /// </summary>
        private System.Drawing.Pen _borderPen = Text.DEFAULT_PEN;
        private System.Drawing.Pen _borderPenFocused = Text.DEFAULT_PEN_FOCUSED;
        private System.Drawing.Pen _borderPenDisabled = Text.DEFAULT_PEN_DISABLED;
        private bool _useDefaultBorderPen = true;
        /// <summary>
        /// The font setter can set this to null. The font getter puts the default back, and Paint
        /// skips drawing text while it is null.
        /// </summary>
        private System.Drawing.Font _font = Text.DEFAULT_FONT;
        private bool _enabled = true;
        private TextAlignment _textAlign = TextAlignment.left;
        /// <summary>
        /// UpdateInputMode sends this to the native box when editing starts. The setter only raises
        /// a change, so an open box keeps the mode it was given when editing began.
        /// </summary>
        protected InputMode _inputMode = InputMode.t9;

        /// <summary>
        /// Copied to the TextBox when it is created. The drawn layout wraps whether or not this is
        /// set.
        /// </summary>
        private bool _multiline = false;

        /// <summary>
        /// Derived from boundsMode. RecomputeBounds resizes only the dimensions whose flag is set.
        /// </summary>
        private bool _constrainHeightToTextHeight;
        private bool _constrainWidthToTextWidth;

        /// <summary>
        /// Set by InvalidateTextLayout and cleared by RecomputeTextLayout. ValidateTextLayout
        /// rebuilds _lines only while this is true.
        /// </summary>
        private bool _textLayoutInvalid;
        /// <summary>
        /// Cached height of "M" in the current font, used as the spacing between lines. 0 means not
        /// yet measured, and the font setter resets it to 0.
        /// </summary>
        private float _lineHeight;
        /// <summary>
        /// Text.Line entries from the last layout. This is null after laying out null or empty
        /// text, which numLines reports as -1.
        /// </summary>
        private ArrayList _lines;
        /// <summary>
        /// A zero width and zero height mean unset, and TextBounds then falls back to the whole
        /// drawable.
        /// </summary>
        private RectangleF _textBounds;
        /// <summary>
        /// Non-null exactly while editing. The Editing getter and the text accessors test this to
        /// decide where the text lives.
        /// </summary>
        protected TextBox _textBox;
        /// <summary>
        /// Value that OnChange compares against, so a change is raised only when _text differs from
        /// it. The text setter sets it to the old text before storing the new one, and opening the
        /// editor sets it to the current text.
        /// </summary>
        private string _textBeforeEditing;

        /// <summary>
        /// Store given at construction and the path bound within it. storePath requires the store
        /// to be non-null.
        /// </summary>
        private IStorageNode _store;
        private string _storePath;

        /// <summary>
        /// On PocketPC only, 1x1 controls placed just above and just below the TextBox. When one of
        /// them gets focus, focus moves to the neighbouring drawable above or below.
        /// </summary>
        private System.Windows.Forms.Control _upperControl;
        private System.Windows.Forms.Control _lowerControl;
        #endregion
        #region Private variables
        /// <summary>
        /// Shared defaults used while the matching useDefault flag is true. They are static, so
        /// every Text draws with the same instances.
        /// </summary>
        private static Font DEFAULT_FONT = new Font("Segoe Condensed", 10);
        private static Pen DEFAULT_PEN = new Pen(Color.FromArgb(204, 204, 204));
        private static Pen DEFAULT_PEN_FOCUSED = new Pen(Color.FromArgb(150, 201, 51));
        private static Pen DEFAULT_PEN_DISABLED = new Pen(Color.FromArgb(204, 204, 204));

        /// <summary>
        /// Inner frame lines drawn one pixel inside the default border, with separate shades for
        /// the horizontal and vertical edges in each state.
        /// </summary>
        private static Pen DEFAULT_PEN_INTERNAL_HOR = new Pen(Color.FromArgb(102, 102, 102));
        private static Pen DEFAULT_PEN_INTERNAL_HOR_FOCUSED = new Pen(Color.FromArgb(51, 153, 51));
        private static Pen DEFAULT_PEN_INTERNAL_HOR_DISABLED = new Pen(Color.FromArgb(153, 153, 153));
        private static Pen DEFAULT_PEN_INTERNAL_VER = new Pen(Color.FromArgb(153, 153, 153));
        private static Pen DEFAULT_PEN_INTERNAL_VER_FOCUSED = new Pen(Color.FromArgb(102, 153, 51));
        private static Pen DEFAULT_PEN_INTERNAL_VER_DISABLED = new Pen(Color.FromArgb(153, 153, 153));

        /// <summary>
        /// Null means no fill, because Paint skips the background when the chosen brush is null. A
        /// non-editable, unfocused Text is therefore transparent by default.
        /// </summary>
        private static SolidBrush DEFAULT_BACKGROUND_BRUSH = null;
        private static SolidBrush DEFAULT_BACKGROUND_BRUSH_FOCUSED = new SolidBrush(Color.FromArgb(51, 51, 51));
        private static SolidBrush DEFAULT_BACKGROUND_BRUSH_EDITABLE = new SolidBrush(Color.FromArgb(255, 255, 255));
        private static SolidBrush DEFAULT_BACKGROUND_BRUSH_EDITABLE_FOCUSED = new SolidBrush(Color.FromArgb(255, 255, 255));
        private static SolidBrush DEFAULT_BACKGROUND_BRUSH_EDITABLE_DISABLED = new SolidBrush(Color.FromArgb(204, 204, 204));

        /// <summary>
        /// Default text brushes. Focused non-editable text has its own brush, separate from focused
        /// editable text.
        /// </summary>
        private static SolidBrush DEFAULT_TEXT_BRUSH = new SolidBrush(Color.FromArgb(0, 0, 0));
        private static SolidBrush DEFAULT_TEXT_BRUSH_FOCUSED = new SolidBrush(Color.FromArgb(0, 0, 0));
        private static SolidBrush DEFAULT_TEXT_BRUSH_DISABLED = new SolidBrush(Color.FromArgb(140, 140, 140));
        private static SolidBrush DEFAULT_TEXT_BRUSH_NONEDITABLE_FOCUSED = new SolidBrush(Color.FromArgb(255, 255, 255));

        /// <summary>
        /// GetWindow command and window messages that SetInputMode uses to reach the native child
        /// window of an edit box or combo box.
        /// </summary>
        private const int GW_CHILD = 5;
        private const int EM_SETINPUTMODE = 222; // Setting InputMode on Textbox      
        private const int LB_SETINPUTMODE = 449; // Setting InputMode on ComboBox

        private ValsaVioControl _clientControl; // is only valid when not attached to a tile
        /// <summary>
        /// Current binding. Bind removes the old node's handler before it replaces these.
        /// </summary>
        private IStorageNode _boundStorageNode;
        private BindPropogation _propogation;
        /// <summary>
        /// Set by RecomputeBounds to 6 for editable text and 0 otherwise. Paint offsets each drawn
        /// line by half of this.
        /// </summary>
        private int borderPadding = 0;
        /// <summary>
        /// Guard against re-entry. It is cleared while a value is pushed one way between the text
        /// and the node, so the change event that results does not write the value back.
        /// </summary>
        private bool _localEventsEnabled = true;

        /// <summary>
        /// Native calls into coredll.dll, the Windows CE system library. SetInputMode uses them to
        /// find the native window behind a managed control.
        /// </summary>
        [DllImport("coredll.dll")]
        private extern static IntPtr GetCapture();

        [DllImport("coredll.dll")]
        private extern static IntPtr GetWindow(IntPtr hWnd, int uCmd);

        [DllImport("coredll.dll")]
        public extern static int SendMessage(IntPtr hWnd, int msg, IntPtr wParam, int lParam);

        #endregion
        #region Constructors
        /// <summary>
        /// Both shorter constructors pass through to the store-and-text constructor with nulls
        /// filled in.
        /// </summary>
        internal Text() : this(null, null) { }
        internal Text(string t) : this(null, t) { }
        /// <summary>
        /// boundsMode is set to auto before the text is assigned, so the text assignment already
        /// sizes the drawable to fit its content.
        /// </summary>
        internal Text(IStorageNode store, string t)
        {
            this._store = store;

            // Automatically resize width and height
            boundsMode = BoundsMode.auto;
            
            // Goes through the text setter. No TextBox exists yet, so the non-editing branch runs:
            // layout is invalidated, bounds are recomputed and OnChange is called.
            text = t;
        }
        #endregion
        #region Script Interface
        /// <summary>The text contents of the Text object</summary>
        [ScriptExport]
        public string text
        {
            get
            {
                // While editing, reading returns the box's live contents, so callers see typing
                // that is not yet committed.
                if (Editing)
                    return _textBox.Text;
                else
                    return _text;
            }
            set
            {
                // While editing, only the box is changed and its caret position is put back. _text
                // stays as it is until editing ends, and nothing is laid out or raised here.
                if (Editing)
                {
                    int tempPosition = _textBox.SelectionStart;
                    _textBox.Text = value;
                    _textBox.SelectionStart = tempPosition;
                }
                else
                {
                    // The old value is recorded first so OnChange can compare. Assigning the same
                    // string again raises no change.
                    this._textBeforeEditing = this._text;
                    this._text = value;
                    InvalidatePaint();
                    InvalidateTextLayout();
                    RecomputeBounds();
                    OnChange();
                }
            }
        }

        [ScriptExport]
        public string storePath
        {
            get { return _storePath; }
            set
            {
                // A store must have been given at construction. A null path unbinds, and any other
                // path binds both ways to the node the store returns for it.
                CONSTRAINT.REQUIRE(_store != null, "Can't set storePath because Text store is null");
                _storePath = value;
                if (value == null)
                    Bind(null, BindPropogation.None);
                else
                    Bind(_store.getNode(value), BindPropogation.Bidirectional);
            }
        }

        /// <summary>Allows/disallows the editing of this text object.</summary>
        [ScriptExport]
        public bool editable
        {
            get { return _editable; }
            set
            {
                // Focusability follows editability. Turning editing off closes any open editor,
                // copying its text back, and bounds are recomputed because editable text gets
                // extra padding.
                _editable = value;
                focusable = value;
                if (!_editable)
                    Editing = false;

                InvalidatePaint();
                RecomputeBounds();
            }
        }

        /// <summary>Enables/disables this text object.</summary>
        [ScriptExport]
        public bool enabled
        {
            get { return _enabled; }
            set
            {
                // Disabling also removes focusability. The Editing setter ignores every request
                // while the text is disabled.
                _enabled = value;
                focusable = _enabled;
                InvalidatePaint();
                OnChange();
            }
        }

        public override bool visible
        {
            get
            {
                return base.visible;
            }
            set
            {
                // Any assignment to visible closes the editor, even one that makes the text
                // visible.
                base.visible = value;
                Editing = false;
            }
        }

        #region Style Properties
        [ScriptExport]
        public ValsaVio.Client.WrappedTypes.Color textColor
        {
            // Returns the custom brush's color, which Paint uses only when defaults are off.
            // Editing also reads it for the TextBox foreground color.
            get { return new ValsaVio.Client.WrappedTypes.Color(_textBrush.Color); }
            set
            {
                // Setting any one of the three text colors takes every state off the defaults. The
                // states not set keep their stored brushes, which start as the default colors.
                _textBrush = new SolidBrush(value.NativeColor);
                _useDefaultTextColor = false;
                InvalidatePaint();
                OnChange();
            }
        }

        [ScriptExport]
        public ValsaVio.Client.WrappedTypes.Color focusedTextColor
        {
            get { return new ValsaVio.Client.WrappedTypes.Color(_textBrushFocused.Color); }
            set
            {
                _textBrushFocused = new SolidBrush(value.NativeColor);
                _useDefaultTextColor = false;
                InvalidatePaint();
                OnChange();
            }
        }

        [ScriptExport]
        public ValsaVio.Client.WrappedTypes.Color disabledTextColor
        {
            get { return new ValsaVio.Client.WrappedTypes.Color(_textBrushDisabled.Color); }
            set
            {
                _textBrushDisabled = new SolidBrush(value.NativeColor);
                _useDefaultTextColor = false;
                InvalidatePaint();
                OnChange();
            }
        }

        [ScriptExport]
        public bool useDefaultTextColor
        {
            get { return _useDefaultTextColor; }
            set
            {
                // Setting this to true returns to the static defaults without discarding the
                // custom brushes, so setting it to false again restores them.
                _useDefaultTextColor = value;
                InvalidatePaint();
                OnChange();
            }
        }

        [ScriptExport]
        public ValsaVio.Client.WrappedTypes.Brush background
        {
            get { return new ValsaVio.Client.WrappedTypes.Brush(_bgndBrush); }
            set
            {
                // A null wrapper or a null native brush stores null, which Paint treats as no
                // fill. Any other brush must be a SolidBrush.
                if (value == null || value.NativeBrush == null)
                    _bgndBrush = null;
                else
                {
                    CONSTRAINT.REQUIRE(value.NativeBrush is SolidBrush, "Text backgrounds must be SolidBrushes");
                    _bgndBrush = value.NativeBrush as SolidBrush;
                }
                // Even clearing the brush to null turns the defaults off, which is how a
                // background that would get a default fill is made transparent.
                _useDefaultBackgroundBrush = false;
                InvalidatePaint();
                OnChange();
            }
        }


        [ScriptExport]
        public ValsaVio.Client.WrappedTypes.Brush focusedBackground
        {
            get { return new ValsaVio.Client.WrappedTypes.Brush(_bgndBrushFocused); }
            set
            {
                // Same handling as background, applied to the brush Paint uses when the text has
                // focus.
                if (value == null || value.NativeBrush == null)
                    _bgndBrushFocused = null;
                else
                {
                    CONSTRAINT.REQUIRE(value.NativeBrush is SolidBrush, "Text backgrounds must be SolidBrushes");
                    _bgndBrushFocused = value.NativeBrush as SolidBrush;
                }
                _useDefaultBackgroundBrush = false;
                InvalidatePaint();
                OnChange();
            }
        }


        [ScriptExport]
        public ValsaVio.Client.WrappedTypes.Brush disabledBackground
        {
            get { return new ValsaVio.Client.WrappedTypes.Brush(_bgndBrushDisabled); }
            set
            {
                if (value == null || value.NativeBrush == null)
                    _bgndBrushDisabled = null;
                else
                {
                    CONSTRAINT.REQUIRE(value.NativeBrush is SolidBrush, "Text backgrounds must be SolidBrushes");
                    _bgndBrushDisabled = value.NativeBrush as SolidBrush;
                }
                _useDefaultBackgroundBrush = false;
                InvalidatePaint();
                OnChange();
            }
        }

        [ScriptExport]
        public bool useDefaultBackground
        {
            get { return _useDefaultBackgroundBrush; }
            set
            {
                // Setting this to true makes Paint use the static defaults again. The brushes
                // stored by the three background setters are kept.
                _useDefaultBackgroundBrush = value;
                InvalidatePaint();
                OnChange();
            }
        }

        [ScriptExport]
        public ValsaVio.Client.WrappedTypes.Color borderColor
        {
            get { return new ValsaVio.Client.WrappedTypes.Color(_borderPen.Color); }
            set
            {
                // Creates a new Pen on each call. As with the text colors, one border setter takes
                // all three states off the default pens.
                _borderPen = new Pen(value.NativeColor);
                _useDefaultBorderPen = false;
                InvalidatePaint();
                OnChange();
            }
        }

        [ScriptExport]
        public ValsaVio.Client.WrappedTypes.Color focusedBorderColor
        {
            get { return new ValsaVio.Client.WrappedTypes.Color(_borderPenFocused.Color); }
            set
            {
                _borderPenFocused = new Pen(value.NativeColor);
                _useDefaultBorderPen = false;
                InvalidatePaint();
                OnChange();
            }
        }


        [ScriptExport]
        public ValsaVio.Client.WrappedTypes.Color disabledBorderColor
        {
            get { return new ValsaVio.Client.WrappedTypes.Color(_borderPenDisabled.Color); }
            set
            {
                _borderPenDisabled = new Pen(value.NativeColor);
                _useDefaultBorderPen = false;
                InvalidatePaint();
                OnChange();
            }
        }

        [ScriptExport]
        public bool useDefaultBorderColor
        {
            get { return _useDefaultBorderPen; }
            set
            {
                // While true, Paint also draws the inner frame. While false, it draws two nested
                // rectangles with the custom pen instead.
                _useDefaultBorderPen = value;
                InvalidatePaint();
                OnChange();
            }
        }

        [ScriptExport]
        public virtual ValsaVio.Client.WrappedTypes.Font font
        {
            get
            {
                // A null font is replaced by the default on read. The font setter calls
                // RecomputeBounds, which reads this getter, so setting null falls back to the
                // default at once.
                if (this._font == null)
                    this._font = DEFAULT_FONT;

                return new ValsaVio.Client.WrappedTypes.Font(this._font);
            }
            set
            {
                // Clearing the cached height makes lineHeight measure again with the new font.
                this._lineHeight = 0;
                this._font = (value != null && value.NativeFont != null) ? value.NativeFont : null;
                InvalidatePaint();
                RecomputeBounds();
                OnChange();
            }
        }

        [ScriptExport]
        public float lineHeight
        {
            get
            {
                // Measured once, on the Graphics of a throwaway 1x1 bitmap. The height of "M"
                // becomes the spacing between every pair of laid-out lines.
                if (_lineHeight == 0)
                {
                    Graphics g = Graphics.FromImage(new Bitmap(1, 1));
                    this._lineHeight = GARREREN.LORRILIO.PocketPiccolo.Util.PUtil.MeasureString(g, "M", this._font).Height;
                    g.Dispose();
                }
                return _lineHeight;
            }
        }

        [ScriptExport]
        public int numLines
        {
            get
            {
                // Runs any pending layout first. -1 means there are no layout lines, which is the
                // case for null or empty text.
                ValidateTextLayout();
                if (_lines == null)
                    return -1;
                return _lines.Count;
            }
        }

        /// <summary>Determines the input method that is accepted by the textbox</summary>
        [ScriptExport]
        public InputMode inputMode
        {
            get { return this._inputMode; }
            set
            {
                _inputMode = value;
                OnChange();
            }
        }

        [ScriptExport]
        public TextAlignment textAlignment
        {
            get { return this._textAlign; }
            set
            {

                // Alignment is stored in each line's X during layout, so the layout must be
                // rebuilt, not just repainted.
                _textAlign = value;
                InvalidateTextLayout();
                InvalidatePaint();
                OnChange();
            }
        }

        public override BoundsMode boundsMode
        {
            get
            {
                return base.boundsMode;
            }
            set
            {
                // Maps the mode onto the two constraint fields and then resizes once. For example,
                // autoWidth makes the width follow the text while the height stays as set.
                base.boundsMode = value;
                switch (value)
                {
                    case BoundsMode.auto:
                        {
                            _constrainWidthToTextWidth = true;
                            _constrainHeightToTextHeight = true;
                            break;
                        }
                    case BoundsMode.autoWidth:
                        {
                            _constrainWidthToTextWidth = true;
                            _constrainHeightToTextHeight = false;
                            break;
                        }
                    case BoundsMode.autoHeight:
                        {
                            _constrainWidthToTextWidth = false;
                            _constrainHeightToTextHeight = true;
                            break;
                        }
                    case BoundsMode.manual:
                        {
                            _constrainWidthToTextWidth = false;
                            _constrainHeightToTextHeight = false;
                            break;
                        }
                }
                RecomputeBounds();
            }
        }
        #endregion
        #endregion
        #region Drawable
        /// <summary>
        /// Opens the editor only when the base click handling reports the click as handled and the
        /// text is editable. The result is returned unchanged.
        /// </summary>
        public override bool OnClick()
        {
            bool handled = base.OnClick();
            if (handled && editable)
                EditingOnClick();

            return handled;
        }
        protected virtual void EditingOnClick()
        {
            Editing = true;
        }

        /// <summary>
        /// Focus on editable text opens the editor at once. A subclass whose AutoEditOnFocus
        /// returns false instead closes any open editor here.
        /// </summary>
        public override void OnFocusGained()
        {
            base.OnFocusGained();
            if (editable)
                Editing = AutoEditOnFocus;
        }
        /// <summary>
        /// Also decides whether MoveFocusUp and MoveFocusDown may leave the field.
        /// </summary>
        protected virtual bool AutoEditOnFocus
        {
            get { return true; }
        }
        public override void OnFocusLost()
        {
            base.OnFocusLost();
            Editing = false;
        }

        /// <summary>
        /// Passes the change to the base only when _text and _textBeforeEditing differ: one is null
        /// and the other is not, or both are non-null and unequal. For example, "a" over "a" raises
        /// nothing, while null over "a" raises a change. The style setters call this too, so they
        /// depend on the same comparison.
        /// </summary>
        public override void OnChange()
        {
            if (_text != null && _textBeforeEditing == null || _text == null && _textBeforeEditing != null || (_text != null && _textBeforeEditing != null && !_text.Equals(_textBeforeEditing)))
                base.OnChange();
        }
        #endregion

        #region TextBox Event Handlers

        protected virtual bool ShowSIPOnFocus
        {
            get { return true; }
        }

        /// <summary>
        /// Clears the control's editing flag. On Smartphone without a hardware keyboard it also
        /// hides the SIP, and GotFocus below does the reverse.
        /// </summary>
        void _textBox_LostFocus(object sender, EventArgs e)
        {
            clientControl.EditingText = false;
            if (PlatformDetector.Platform == Platform.Smartphone && ShowSIPOnFocus && !ClientUtil.HardwareKeyboardAvailable)
                ClientUtil.SetSIPVisible(clientControl, false);
        }

        void _textBox_GotFocus(object sender, EventArgs e)
        {
            clientControl.EditingText = true;
            if (PlatformDetector.Platform == Platform.Smartphone && ShowSIPOnFocus && !ClientUtil.HardwareKeyboardAvailable)
                ClientUtil.SetSIPVisible(clientControl, true);
        }

        /// <summary>
        /// Moves focus only when the text opens its editor on focus and sits in a tile. The tile's
        /// FullNode picks the neighbouring drawable.
        /// </summary>
        protected virtual void MoveFocusUp()
        {
            if (AutoEditOnFocus && tile != null)
                ((FullNode)tile.FullNode).MoveFocus(FullNode.FocusDir.Up, (FullNode)tile.FullNode, canvas);
        }
        protected virtual void MoveFocusDown()
        {
            if (AutoEditOnFocus && tile != null)
                ((FullNode)tile.FullNode).MoveFocus(FullNode.FocusDir.Down, (FullNode)tile.FullNode, canvas);
        }
        /// <summary>
        /// Fires when focus lands on the control above the box on PocketPC, and passes the move
        /// upward.
        /// </summary>
        void _upperControl_GotFocus(object sender, EventArgs e)
        {
            MoveFocusUp();
        }

        void _lowerControl_GotFocus(object sender, EventArgs e)
        {
            MoveFocusDown();
        }
        /// <summary>
        /// Leaves the field only when the caret is at the very start and nothing is selected.
        /// Otherwise the Left key stays in the box and moves the caret.
        /// </summary>
        protected virtual void MoveFocusLeft()
        {
            if (this._textBox != null && this._textBox.SelectionStart == 0 && this._textBox.SelectionLength == 0)
            {
                if (tile != null)
                    ((FullNode)tile.FullNode).MoveFocus(FullNode.FocusDir.Left, (FullNode)tile.FullNode, canvas);
            }
        }
        /// <summary>
        /// Mirror of MoveFocusLeft: leaves only when the caret sits after the last character and
        /// nothing is selected.
        /// </summary>
        protected virtual void MoveFocusRight()
        {
            if (this._textBox != null && this._textBox.SelectionStart == this._textBox.Text.Length && this._textBox.SelectionLength == 0)
            {
                if (tile != null)
                    ((FullNode)tile.FullNode).MoveFocus(FullNode.FocusDir.Right, (FullNode)tile.FullNode, canvas);
            }
        }

        /// <summary>
        /// Enter closes the editor and then runs the click action that AfterOnClick holds back.
        /// Escape closes the editor the same way, keeping the typed text, but skips that action.
        /// </summary>
        protected virtual void textBox_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Enter:
                    this.Editing = false;
                    DoAfterOnClick();
                    break;
                case Keys.Escape:
                    this.Editing = false;
                    break;
                // On PocketPC the Up and Down keys are left to the box, and the focus controls
                // above and below it handle moving between drawables.
                case Keys.Up:
                    if (PlatformDetector.Platform != Platform.PocketPC)
                        MoveFocusUp();
                    break;
                case Keys.Down:
                    if (PlatformDetector.Platform != Platform.PocketPC)
                        MoveFocusDown();
                    break;
                case Keys.Right:
                    MoveFocusRight();
                    break;
                case Keys.Left:
                    MoveFocusLeft();
                    break;
            }
        }

        /// <summary>
        /// Empty hook that subclasses can override to filter or react to characters typed into the
        /// box.
        /// </summary>
        protected virtual void textBox_KeyPress(object sender, KeyPressEventArgs e)
        {
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Holds back the base action after a click. That action runs only through DoAfterOnClick,
        /// when Enter is pressed in the editor.
        /// </summary>
        public override void AfterOnClick()
        {
        }
        protected virtual void DoAfterOnClick()
        {
            base.AfterOnClick();
        }

        /// <summary>
        /// Closes the active editor but keeps it recorded, so EndPan can reopen the same text.
        /// </summary>
        internal static void StartPan()
        {
            if (_activeEditingText != null)
            {
                Text c = _activeEditingText;
                _activeEditingText.Editing = false;

                // Make sure activeEditingText isn't null just in case the previous dissapeared
                // (This happens because the call to the line above dispatches a LostFocus event which sets it to null).
                _activeEditingText = c;
            }
        }

        /// <summary>
        /// Reopens the recorded text, which builds a new TextBox placed for the panned view, or
        /// gives the control focus when no editor was active.
        /// </summary>
        internal static void EndPan(ValsaVioControl clientControl)
        {
            if (_activeEditingText != null)
                _activeEditingText.Editing = true;
            else
                clientControl.Focus();
        }

        internal ValsaVioControl clientControl
        {
            get
            {
                if (tile != null)
                    return tile.clientControl;
                return _clientControl;
            }
            set { _clientControl = value; }
        }

        internal bool Multiline
        {
            get { return _multiline; }
            set { _multiline = value; }
        }

        // Wrap up the TextBox inside the canvas
        // Everything computed in local space
        static Text _activeEditingText;

        /// <summary>
        /// Requests are ignored while disabled or when there is no client control. Opening when a
        /// box already exists does nothing beyond recording this text as active.
        /// </summary>
        internal virtual bool Editing
        {
            get { return this._textBox != null; }
            set
            {
                if (!enabled) return;
                if (clientControl == null) return;
                if (value == true)
                {
                    // Recorded even if a box already exists, so this stays the active text across
                    // repeated requests.
                    _activeEditingText = this;
                    if (this._textBox == null)
                    {
                        this._textBox = new TextBox();

                        if (PlatformDetector.Platform == Platform.PocketPC)
                        {
                            _upperControl = new System.Windows.Forms.Control();
                            _lowerControl = new System.Windows.Forms.Control();
                        }
                                                
                        // Setup font, colors, etc
                        this._textBox.Font = this._font;
                        // Uses the base Brush when one is set, cast to SolidBrush, and white
                        // otherwise.
                        this._textBox.BackColor = (this.Brush == null) ? Color.White : ((SolidBrush)this.Brush).Color;
                        // textColor returns the custom brush even while default colors are in use.
                        this._textBox.ForeColor = this.textColor.NativeColor;
                        this._textBox.Multiline = this._multiline;

                        // Compute textbox bounds from an inset of the drawble
                        RectangleF viewBounds = new RectangleF(
                            this.X + this.TextBounds.X,
                            this.Y + this.TextBounds.Y,
                            this.TextBounds.Width,
                            this.TextBounds.Height);
                        // X + TextBounds.X places the text area in the parent's space.
                        // LocalToGlobal then lifts it to canvas coordinates, and the camera maps
                        // it into the control's coordinates for the native box.
                        viewBounds = LocalToGlobal(viewBounds);
                        viewBounds = clientControl.Camera.ViewToLocal(viewBounds);

                        // Inset by the device offsets so that there is a border around everything
                        int xTextBox = (int)(viewBounds.X + DeviceConstants.TEXTBOX_XOFFSET);
                        int yTextBox = (int)(viewBounds.Y + DeviceConstants.TEXTBOX_YOFFSET);
                        // For example, a 100x20 area with offsets of 2 and 3 gives a box at (x+2,
                        // y+3) sized 96x14, because both sides are inset.
                        int widthTextBox = (int)(viewBounds.Width - 2 * DeviceConstants.TEXTBOX_XOFFSET);

                        int heightTextBox = (int)(viewBounds.Height - 2 * DeviceConstants.TEXTBOX_YOFFSET);
                        this._textBox.Bounds = new System.Drawing.Rectangle(xTextBox, yTextBox, widthTextBox, heightTextBox);


                        // Copy text and create listeners...
                        this._textBox.Text = this._text;
                        this._textBox.KeyDown += new KeyEventHandler(textBox_KeyDown);
                        this._textBox.KeyPress += new KeyPressEventHandler(textBox_KeyPress);
                        this._textBox.LostFocus += new EventHandler(_textBox_LostFocus);
                        this._textBox.GotFocus += new EventHandler(_textBox_GotFocus);
                        if (PlatformDetector.Platform == Platform.PocketPC)
                        {
                            // One focus control sits one pixel above the box's top edge and the
                            // other just below its bottom edge.
                            _upperControl.Bounds = new System.Drawing.Rectangle(xTextBox, yTextBox - 1, 1, 1);
                            _lowerControl.Bounds = new System.Drawing.Rectangle(xTextBox, yTextBox + heightTextBox, 1, 1);
                            _upperControl.GotFocus += new EventHandler(_upperControl_GotFocus);
                            _lowerControl.GotFocus += new EventHandler(_lowerControl_GotFocus);
                            // The add order puts the box between the two focus controls in the
                            // control's child list.
                            clientControl.Controls.Add(_upperControl);
                        }
                        clientControl.Controls.Add(this._textBox);
                        if (PlatformDetector.Platform == Platform.PocketPC)
                            clientControl.Controls.Add(_lowerControl);

                        // Focus textbox and highlight all text
                        this._textBox.Focus();
                        // Every character starts selected, so typing replaces the whole text.
                        this._textBox.SelectionStart = 0; this._textBox.SelectionLength = this._textBox.Text.Length;

                        // Mark current edit state for undo and set input mode
                        this._textBeforeEditing = this.text;
                        // _textBeforeEditing is read through the text getter, which now reads the
                        // box, so it matches the text just copied in. UpdateInputMode needs the
                        // box to exist, so it comes last.
                        UpdateInputMode();
                    }
                }
                else
                {
                    if (_activeEditingText == this)
                        _activeEditingText = null;
                    if (this._textBox != null)
                    {
                        // The field is cleared before anything else, so Editing reads false from
                        // here on and text reads _text during the change raised below.
                        TextBox tb = this._textBox;
                        this._textBox = null;

                        // Copy text back to visual text and invalidate visual strings
                        _text = tb.Text;
                        // Only marked stale here. The layout is rebuilt when next painted or when
                        // numLines is read.
                        InvalidateTextLayout();

                        // Remove textbox from control
                        clientControl.Controls.Remove(tb);
                        RemoveFocusControls();
                        // The device hands the focus back to the control when the box goes; Mono
                        // does not, and raises no LostFocus for it.
                        clientControl.EditingText = false;
                        clientControl.Focus();
                        // Raises a change only if the committed text differs from the value taken
                        // when editing started.
                        OnChange();
                    }
                }
            }
        }

        /// <summary>
        /// Only PocketPC created these controls, so only there are they removed and released.
        /// </summary>
        private void RemoveFocusControls()
        {
            if (PlatformDetector.Platform == Platform.PocketPC)
            {
                clientControl.Controls.Remove(_upperControl);
                clientControl.Controls.Remove(_lowerControl);
                _upperControl = null;
                _lowerControl = null;
            }
        }

        //
        // Function to set the input mode of a textbox/combobox:
        //
        internal static void SetInputMode(System.Windows.Forms.Control ctrl, InputMode mode)
        {
            int msgID;
            // Picks the message by control type, since edit boxes and combo boxes use different
            // ones. Any other control is left unchanged.
            if (ctrl is TextBox)
                msgID = EM_SETINPUTMODE;
            else if (ctrl is ComboBox)
                msgID = LB_SETINPUTMODE;
            else return;

            // Taking mouse capture for a moment makes GetCapture return the control's native
            // handle. The message then goes to that window's first child.
            ctrl.Capture = true;
            IntPtr handle = GetCapture();
            ctrl.Capture = false;

            // Find the child window
            IntPtr inputWindow = GetWindow(handle, (int)GW_CHILD);

            // The InputMode value is sent as the message's lParam.
            int result = SendMessage(inputWindow, msgID, IntPtr.Zero, (int)mode);
        }

        protected void UpdateInputMode()
        {
            if (this._textBox != null)
                SetInputMode(this._textBox, this._inputMode);
        }
        #endregion

        #region Properties

        internal RectangleF TextBounds
        {
            get { 
                // A zero-size _textBounds falls back to the full local size. For example, an unset
                // Text of 120x30 reports (0,0,120,30), while a rectangle with a nonzero width or
                // height is used as given.
                if (_textBounds.Width == 0 && _textBounds.Height == 0)
                    return new RectangleF(0,0,Width,Height);
                else
                    return _textBounds; 
            }
            set
            {
                _textBounds = value;
                InvalidateTextLayout();
            }
        }
        private bool ConstrainWidthToTextWidth
        {
            get { return _constrainWidthToTextWidth; }
            set
            {
                _constrainWidthToTextWidth = value;
                InvalidatePaint();
                RecomputeBounds();
            }
        }

        private bool ConstrainHeightToTextHeight
        {
            get { return _constrainHeightToTextHeight; }
            set
            {
                _constrainHeightToTextHeight = value;
                InvalidatePaint();
                RecomputeBounds();
            }
        }
        #endregion
        #region Layout used to get bounds
        protected void InvalidateTextLayout()
        {
            _textLayoutInvalid = true;
        }
        protected void ValidateTextLayout()
        {
            if (_textLayoutInvalid)
                RecomputeTextLayout();
        }
        /// <summary>
        /// Lays the text out against the current width of the text area.
        /// </summary>
        protected RectangleF RecomputeTextLayout()
        {
            return RecomputeTextLayout(TextBounds.Width);
        }
        /// <summary>
        /// Null or empty text leaves _lines null and returns an empty rectangle. Any other text is
        /// wrapped into _lines and its size is returned.
        /// </summary>
        protected RectangleF RecomputeTextLayout(float width)
        {
            _textLayoutInvalid = false;
            _lines = null;

            return ((_text != null) && (_text.Length > 0)) ?
                ComputeWrappedLayout(width) :
                new RectangleF(0, 0, 0, 0);
        }

        private Text.Line ComputeClippedLine(Graphics g, string line, bool forceEllipses)
        {
            // If the text is too long to fit in a line, clip it off so that there's room for an ellipses (...)
            // and add the ellipses.
            // NOTE If forceEllipses is true, we add the ellipses even if no text is clipped off
            string ellipses = "...";
            // Each pass drops one more character in front of the ellipsis until the line fits in
            // the text area's width, keeping at least one character. For example, "Hello" with
            // forceEllipses tries "Hello...", then "Hell...", then "Hel...". If the area is no
            // wider than "..." itself, the line comes back unchanged. Y is returned as 0 for the
            // caller to set.
            float seg = TextBounds.Width;
            float strWidth = GARREREN.LORRILIO.PocketPiccolo.Util.PUtil.MeasureString(g, line, _font).Width;
            float dotWidth = GARREREN.LORRILIO.PocketPiccolo.Util.PUtil.MeasureString(g, ellipses, _font).Width;

            if (seg > dotWidth) {
                if (strWidth > seg || forceEllipses) {
                    line += "...";
                    strWidth = GARREREN.LORRILIO.PocketPiccolo.Util.PUtil.MeasureString(g, line, _font).Width;
                    int numChars = line.Length - 3; // would include ellipses as part of the "old" line
                    do {
                        line = line.Substring(0, numChars) + ellipses;
                        strWidth = GARREREN.LORRILIO.PocketPiccolo.Util.PUtil.MeasureString(g, line, _font).Width;
                        --numChars;
                    } while (strWidth > seg && numChars > 0);
                }
            }
            
            return new Text.Line(line, ComputeLineAlignment(seg, strWidth), 0);
        }

        /// <summary>
        /// Extra horizontal inset for drawn text, used only when the text is editable and its width
        /// is not fitted to the text.
        /// </summary>
        protected virtual int CalcEditingOffsetX()
        {
            return ((this.editable && !this._constrainWidthToTextWidth) ? DeviceConstants.TEXTBOX_EDITING_XOFFSET : 0);
        }

        /// <summary>
        /// Vertical counterpart, used only when the text is editable and its height is not fitted
        /// to the text.
        /// </summary>
        protected virtual int CalcEditingOffsetY()
        {
            return ((this.editable && !this._constrainHeightToTextHeight) ? DeviceConstants.TEXTBOX_EDITING_YOFFSET : 0);
        }

        // wrap
        private RectangleF ComputeWrappedLayout(float desWidth)
        {
            // Fills _lines by appending words to a buffer and breaking whenever the measured
            // buffer reaches desWidth, and embedded newlines force breaks. In manual bounds mode
            // it stops once a further line would pass the height, then ends the last kept line in
            // an ellipsis. Returns desWidth by lineCount times lineHeight.
            Bitmap bmp = new Bitmap(1, 1);
            Graphics g = Graphics.FromImage(bmp);

            _lines = new ArrayList();
            StringBuilder sb = new StringBuilder();

            // Height limit checked for clipping in manual bounds mode.
            float h = bounds.Height;
            bool clipped = false;
            // Only manual bounds clip vertically, because the auto modes grow the height to fit
            // every line.
            bool manualBounds = boundsMode == BoundsMode.manual;
            // Word that was cut off by clipping. It is appended to the last kept line before that
            // line is trimmed to fit.
            string nextWordAfterClip = "";

            int wordLoc = 0;
            int lineCount = 0;
            int lineWidth = 0;

            float yPos = 0;

            // See if we can fit the text in the desired width without wrapping.
            // If we can, simply set a single line to the available width and return.
            float totalWidth = GARREREN.LORRILIO.PocketPiccolo.Util.PUtil.MeasureString(g, text, _font).Width;
            float lh = lineHeight;

            // Wraps when the whole text is wider than desWidth or contains a newline. For example,
            // "ab\ncd" always wraps, however narrow it is.
            if (totalWidth > desWidth || text.IndexOf('\n') != -1)
            {
                // Splitting on single spaces turns a run of spaces into empty words, and each of
                // these adds one more space to the buffer, so the spacing survives.
                string[] words = text.Split(' ');
                for (int i = 0; i < words.Length; i++)
                {
                    if (clipped)
                        break;

                    // A word that contains newlines is split again, and every piece except the
                    // last ends a line.
                    string[] segLine = words[i].Split('\n');

                    if (segLine.Length > 1)
                    {
                        for (int j = 0; j < segLine.Length; j++)
                        {
                            sb.Append(segLine[j]);
                            
                            //
                            // See if line is longer than the available width, if so strip off a token and try again:
                            //
                            string s = sb.ToString();
                            lineWidth = (int)GARREREN.LORRILIO.PocketPiccolo.Util.PUtil.MeasureString(g, s, _font).Width;
                            // Breaks before this piece only when the buffer overflows and held
                            // other text before it. A single piece wider than desWidth stays on
                            // its line uncut.
                            if ((lineWidth > desWidth) && (sb.Length > segLine[j].Length))
                            {
                                // Remove newest token and add line segment
                                sb.Remove(sb.Length - segLine[j].Length, segLine[j].Length);

                                // Add line segment with preceding whitespace
                                s = sb.ToString();

                                float xOffset = ComputeLineAlignment(desWidth, GARREREN.LORRILIO.PocketPiccolo.Util.PUtil.MeasureString(g, s, _font).Width);
                                _lines.Add(new Text.Line(s, xOffset, yPos));
                                yPos += lh;

                                // Update line count
                                lineCount++;

                                float nextY = yPos + lh;
                                // Stops when the bottom of the next line would pass the height by
                                // more than one pixel. For example, with lh 14 and h 40, after the
                                // second line yPos is 28 and nextY 42 > 41, so two lines are kept.
                                if (manualBounds && nextY > (h + 1)) {
                                    clipped = true;
                                    nextWordAfterClip = segLine[j];
                                    break;
                                }

                                // Remove first token as it is the last token of the existing line
                                // Insert last token as it is the beginning of a new line.
                                sb.Remove(0, sb.Length);
                                // The piece that overflowed starts the new buffer.
                                sb.Append(segLine[j]);
                            }

                            //
                            // If newest token was not a newline, it should be followed by whitespace, so add it.
                            // Otherwise, add line seg.
                            //
                            if (j < segLine.Length - 1)
                            {
                                // A newline follows this piece, so the buffer becomes a line of
                                // its own even if it is short.
                                s = sb.ToString();

                                float xOffset = ComputeLineAlignment(desWidth, GARREREN.LORRILIO.PocketPiccolo.Util.PUtil.MeasureString(g, s, _font).Width);
                                _lines.Add(new Text.Line(s, xOffset, yPos));
                                yPos += lh;

                                // Update line count for last newline encountered
                                lineCount++;
                                sb.Remove(0, sb.Length);

                                float nextY = yPos + lh;
                                if (manualBounds && nextY > (h + 1)) {
                                    clipped = true;
                                    // The piece after the newline counts as the cut-off text.
                                    nextWordAfterClip = segLine[j+1];
                                    break;
                                }
                            }
                            else
                            {
                                // Puts back the space that Split removed after this word.
                                sb.Append(" ");
                            }
                        }
                    }
                    else
                    {
                        // Add next word
                        sb.Append(words[i]);

                        // See if line is longer than the available width, if so strip off a word and try again:
                        lineWidth = (int)GARREREN.LORRILIO.PocketPiccolo.Util.PUtil.MeasureString(g, sb.ToString(), _font).Width;

                        // If the current line is longer than the loc width, remove newest word and
                        // draw a line
                        //
                        if (lineWidth >= desWidth)
                        {
                            // On this path a buffer exactly desWidth wide already counts as full.
                            string s = sb.ToString();
                            // A space after the first character means earlier words are in the
                            // buffer and can be pushed onto their own line. Otherwise the buffer
                            // holds only the new word, possibly after an empty word.
                            wordLoc = s.LastIndexOf(" ");

                            if (wordLoc > 0)
                            {
                                // Remove newest word and add line segment
                                sb.Remove(sb.Length - words[i].Length, words[i].Length);

                                // Add line segment with preceding whitespace
                                s = sb.ToString();
                                // The line keeps its trailing space, and its alignment is measured
                                // with that space included.
                                float xOffset = ComputeLineAlignment(desWidth, GARREREN.LORRILIO.PocketPiccolo.Util.PUtil.MeasureString(g, s, _font).Width);
                                _lines.Add(new Text.Line(s, xOffset, yPos));
                                yPos += lh;

                                // Insert the new word and add a space for preceding whitespace
                                sb.Remove(0, sb.Length);
                                // The word moved down starts the next buffer, with its following
                                // space already added.
                                sb.Append(words[i] + " ");

                                // Update line count for last newline encountered
                                lineCount++;
                                float nextY = yPos + lh;
                                if (manualBounds && nextY > (h + 1)) {
                                    clipped = true;
                                    // Clipping here drops the word just moved down, so it is kept
                                    // as the cut-off text.
                                    nextWordAfterClip = words[i];
                                    break;
                                }
                            }
                            // handle situation where there is text that is the same length or longer than the width
                            else
                            {
                                // A single word at least desWidth wide becomes its own line as it
                                // is, because only the final clipped line is trimmed.
                                s = sb.ToString();

                                float xOffset = ComputeLineAlignment(desWidth, GARREREN.LORRILIO.PocketPiccolo.Util.PUtil.MeasureString(g, s, _font).Width);
                                _lines.Add(new Text.Line(s, xOffset, yPos));
                                yPos += lh;

                                // Clear the buffer to store next line
                                sb.Remove(0, sb.Length);
                                // Update line count for last newline encountered
                                lineCount++;

                                float nextY = yPos + lh;
                                if (manualBounds && nextY > (h + 1)) {
                                    clipped = true;
                                    // The next word, if there is one, is the text that was cut
                                    // off.
                                    nextWordAfterClip = (i < words.Length-1) ? words[i+1] : "";
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // add a space
                            sb.Append(" ");
                        }
                    }
                }

                //
                // Make sure line buffer is flushed out,
                // and finish with last line:
                //
                if ((clipped == false) && (sb.Length > 0))
                {
                    // After clipping, the leftover buffer is dropped because nextWordAfterClip
                    // stands for it. Otherwise the buffer becomes the last line.
                    lineCount++;

                    string s = sb.ToString();

                    float xOffset = ComputeLineAlignment(desWidth, GARREREN.LORRILIO.PocketPiccolo.Util.PUtil.MeasureString(g, s, _font).Width);
                    _lines.Add(new Text.Line(sb.ToString(), xOffset, yPos));
                    yPos += lh;
                }
            }
            else
            {
                // No wrapping needed, but we want to pretend like we're wrapping anyway to reuse code
                lineCount++;
                // A single line at y 0. yPos is not advanced, but lineCount 1 still gives a height
                // of one lh.
                float xOffset = ComputeLineAlignment(desWidth, GARREREN.LORRILIO.PocketPiccolo.Util.PUtil.MeasureString(g, this._text, _font).Width);
                _lines.Add(new Text.Line(this._text, xOffset, yPos));
            }

            // Reached only after clipping. The cut-off word is appended to the last kept line,
            // which is then forced to end in "..." and trimmed to fit, keeping that line's Y.
            if (clipped && _lines.Count > 0) {
                Text.Line lastLine = (Text.Line) _lines[_lines.Count -1];
                if (nextWordAfterClip != "")
                    lastLine.Text += nextWordAfterClip;
                Text.Line clippedLine = ComputeClippedLine(g, lastLine.Text, true);
                clippedLine.X = ComputeLineAlignment(width, GARREREN.LORRILIO.PocketPiccolo.Util.PUtil.MeasureString(g, clippedLine.Text, _font).Width);
                clippedLine.Y = lastLine.Y;
                _lines[_lines.Count -1] = clippedLine;
            }
            g.Dispose();
            bmp.Dispose();
            // The width is always desWidth, not the widest line. The height counts every line
            // added, so 3 lines at lh 14 give 42.
            return new RectangleF(0,0,desWidth, lineCount * lh);
        }

        private float ComputeLineAlignment(float availWidth, float lineWidth)
        {
            float x = 0;
            if (textAlignment == TextAlignment.center)
                x = (availWidth / 2) - (lineWidth / 2);
            else if (textAlignment == TextAlignment.right)
                x = availWidth - lineWidth;
            return x;
        }

        /// <summary>
        /// Resizes only in the auto modes. Fitting the width lays the text out at its own unwrapped
        /// width, so it stays on one line unless it contains newlines. Otherwise the text wraps to
        /// the text area's width and only the height follows it.
        /// </summary>
        protected virtual void RecomputeBounds()
        {
            // Nothing is resized while _text is null. The font check goes through the getter,
            // which also puts back the default for a null font.
            if (_text != null && font != null && font.NativeFont != null)
            {
                if (ConstrainWidthToTextWidth || ConstrainHeightToTextHeight)
                {
                    float width, height;

                    Graphics g = Graphics.FromImage(new Bitmap(1, 1));
                    if (ConstrainWidthToTextWidth)
                    {
                        RectangleF layout = RecomputeTextLayout(GARREREN.LORRILIO.PocketPiccolo.Util.PUtil.MeasureString(g, text, font.NativeFont).Width);
                        width = layout.Width;
                        height = layout.Height;
                    }
                    else
                    {
                        width = this.Width;
                        height = RecomputeTextLayout().Height;
                    }
                    g.Dispose();

                    borderPadding = 0;
                    int txbPad = 0;
                    if (editable) { borderPadding = 6; txbPad = 2; }
                    float newWidth = Width;
                    float newHeight = Height;
                    if (ConstrainWidthToTextWidth) newWidth = width + borderPadding;
                    if (ConstrainHeightToTextHeight) newHeight = height + borderPadding + txbPad;
                    // X and Y are kept and only the fitted dimensions change. Editable text adds 6
                    // to each fitted size and 2 more to the height, so editable one-line text 50
                    // wide with lh 14 becomes 56 by 22.
                    base.SetBounds(X, Y, newWidth, newHeight);
                }
            }
        }

        /// <summary>
        /// Any change to the bounds marks the layout stale, because wrapping and clipping depend on
        /// the width and height.
        /// </summary>
        protected override void InternalUpdateBounds(float x, float y, float width, float height)
        {
            base.InternalUpdateBounds(x, y, width, height);
            InvalidateTextLayout();
        }
        #endregion

        #region Paint
        /// <summary>
        /// Draws in three passes: the background fill, then the text (skipped while a TextBox
        /// covers it), then the border. Each pass picks its brush or pen from the enabled, focus
        /// and editable state and the matching useDefault flag.
        /// </summary>
        protected override void Paint(PPaintContext paintContext)
        {
            // Draw Background
            Brush b = null;
            // For example, an enabled, unfocused, non-editable Text using defaults gets null and
            // no fill, while with focus it gets the focused default brush.
            if (enabled)
            {
                if (hasFocus)
                    if (_useDefaultBackgroundBrush)
                        if (editable)
                            b = Text.DEFAULT_BACKGROUND_BRUSH_EDITABLE_FOCUSED;
                        else
                            b = Text.DEFAULT_BACKGROUND_BRUSH_FOCUSED;
                    else
                        b = _bgndBrushFocused;
                else
                    if (_useDefaultBackgroundBrush)
                        if (editable)
                            b = Text.DEFAULT_BACKGROUND_BRUSH_EDITABLE;
                        else
                            b = Text.DEFAULT_BACKGROUND_BRUSH;
                    else
                        b = _bgndBrush;
            }
            else
                if (_useDefaultBackgroundBrush)
                    if (editable)
                        b = Text.DEFAULT_BACKGROUND_BRUSH_EDITABLE_DISABLED;
                    else
                        b = Text.DEFAULT_BACKGROUND_BRUSH;
                else
                    b = _bgndBrushDisabled;
            
            Graphics2D g = paintContext.Graphics;
            if (b != null)
            {
                RectangleF bgndRect = new RectangleF(X + TextBounds.X, Y + TextBounds.Y, TextBounds.Width, TextBounds.Height);
                g.FillRectangle(b,bgndRect);
            }

            if (!Editing)
            {
                // Draw Text
                Brush t = null;
                
                if (enabled)
                {
                    // With default colors, focused non-editable text gets its own brush, separate
                    // from focused editable text.
                    if (hasFocus)
                        if (_useDefaultTextColor)
                            if (editable)
                                t = Text.DEFAULT_TEXT_BRUSH_FOCUSED;
                            else
                                t = Text.DEFAULT_TEXT_BRUSH_NONEDITABLE_FOCUSED;
                        else
                            t = _textBrushFocused;
                    else
                        if (_useDefaultTextColor)
                            t = Text.DEFAULT_TEXT_BRUSH;
                        else
                            t = _textBrush;
                }
                else
                    if (_useDefaultTextColor)
                        t = Text.DEFAULT_TEXT_BRUSH_DISABLED;
                    else
                        t = _textBrushDisabled;
                   
                if (_text != null && t != null && _font != null)
                {
                    int offsetX = 0;
                    // Small shift per alignment: left-aligned text moves right 1 pixel on
                    // Smartphone and 2 elsewhere, centered text moves left 1, and right-aligned
                    // text does not move.
                    if (this._textAlign == TextAlignment.left)
                    {
                        if (PlatformDetector.Platform == Platform.Smartphone) offsetX = 1;
                        else offsetX = 2;
                    }
                    else if (this._textAlign == TextAlignment.center)
                        offsetX = -1;

                    // The value from CalcEditingOffsetX is added to X and the value from
                    // CalcEditingOffsetY is subtracted from Y.
                    int offsetY = CalcEditingOffsetX();
                    int offsetHY = CalcEditingOffsetY();

                    RectangleF r = new RectangleF(X + TextBounds.X + offsetX + offsetY, Y + TextBounds.Y + 1 - offsetHY, TextBounds.Width, TextBounds.Height);
                    // A stale layout is rebuilt here, so painting always uses current lines.
                    ValidateTextLayout();
                    // Half of borderPadding centers the text within the padding that
                    // RecomputeBounds added, which is 3 pixels for editable text.
                    int borderOffset = borderPadding / 2;
                    // Without layout lines, the whole string is drawn into the rectangle in one
                    // DrawString call.
                    if (_lines == null)
                        g.DrawString(_text, _font, t, r);
                    else
                    {
                        foreach (Text.Line line in _lines)
                        {
                            // Clip to bounds
                            float lineY = line.Y + lineHeight;
                            // Lines whose bottom passes the drawable's height by more than a pixel
                            // are skipped. A line that is the only one always draws.
                            if (lineY <= Height + 1 || _lines.Count == 1)
                                g.DrawString(line.Text, _font, t, r.X + line.X + borderOffset, r.Y + line.Y + borderOffset);
                        }
                    }
                }
            }
            
            // Draw bounding box
            Pen p = null;
            // Only editable text gets a border, so non-editable text leaves p null and draws none.
            if (editable)
                if (enabled)
                    if (hasFocus)
                        if (_useDefaultBorderPen)
                            p = Text.DEFAULT_PEN_FOCUSED;
                        else
                            p = _borderPenFocused;
                    else
                      if (_useDefaultBorderPen)
                            p = Text.DEFAULT_PEN;
                    else
                        p = _borderPen;
                else
                        if (_useDefaultBorderPen)
                            p = Text.DEFAULT_PEN_DISABLED;
                    else
                        p = _borderPenDisabled;
           
            // The default border draws four edge lines plus an inner frame one pixel inside, in
            // separate horizontal and vertical shades. A custom border draws its pen as two nested
            // rectangles.
            if (p != null)
                if (_useDefaultBorderPen)
                {
                    Pen pInternalH;
                    Pen pInternalV;
                    if (enabled)
                        if (hasFocus)
                        {
                            pInternalH = Text.DEFAULT_PEN_INTERNAL_HOR_FOCUSED;
                            pInternalV = Text.DEFAULT_PEN_INTERNAL_VER_FOCUSED;
                        }
                        else
                        {
                            pInternalH = Text.DEFAULT_PEN_INTERNAL_HOR;
                            pInternalV = Text.DEFAULT_PEN_INTERNAL_VER;
                        }
                    else
                    {
                        pInternalH = Text.DEFAULT_PEN_INTERNAL_HOR_DISABLED;
                        pInternalV = Text.DEFAULT_PEN_INTERNAL_VER_DISABLED;
                    }

                    g.DrawLine(pInternalH, X + TextBounds.X + 1, Y + TextBounds.Y + 1, X + TextBounds.X + TextBounds.Width - 2, Y + TextBounds.Y + 1);
                    g.DrawLine(pInternalH, X + TextBounds.X + 1, Y + TextBounds.Y + TextBounds.Height - 2, X + TextBounds.X + TextBounds.Width - 2, Y + TextBounds.Y + TextBounds.Height - 2);
                    g.DrawLine(pInternalV, X + TextBounds.X + 1, Y + TextBounds.Y + 1, X + TextBounds.X + 1, Y + TextBounds.Y + TextBounds.Height - 2);
                    g.DrawLine(pInternalV, X + TextBounds.X + TextBounds.Width-2, Y + TextBounds.Y + 1, X + TextBounds.X + TextBounds.Width-2, Y + TextBounds.Y + TextBounds.Height - 2);

                    g.DrawLine(p, X + TextBounds.X, Y + TextBounds.Y, X + TextBounds.X  + TextBounds.Width - 1, Y + TextBounds.Y);
                    g.DrawLine(p, X + TextBounds.X, Y + TextBounds.Y + TextBounds.Height - 1, X + TextBounds.X + TextBounds.Width - 1, Y + TextBounds.Y + TextBounds.Height - 1);
                    g.DrawLine(p, X + TextBounds.X, Y + TextBounds.Y, X + TextBounds.X , Y + TextBounds.Y + TextBounds.Height - 1);
                    g.DrawLine(p, X + TextBounds.X + TextBounds.Width - 1, Y + TextBounds.Y, X + TextBounds.X + TextBounds.Width - 1, Y + TextBounds.Y + TextBounds.Height - 1);
                }
                else
                {
                    // The inner rectangle starts one pixel further in and is two pixels narrower
                    // than the outer one.
                    g.DrawRectangle(p, X + TextBounds.X,  Y + TextBounds.Y, TextBounds.Width - 2, TextBounds.Height - 1);
                    g.DrawRectangle(p, X + TextBounds.X + 1,  Y + TextBounds.Y + 1, TextBounds.Width - 4, TextBounds.Height - 2);
                }
        }
        #endregion

        #region storage node

        /// <summary>
        /// Binds the text of a drawable object to a storage node.
        /// </summary>
        /// <param name="node">node to bind to</param>
        /// <param name="propogation">type of binding</param>
        private void Bind(IStorageNode node, BindPropogation propogation)
        {
            // Removes the previous node's handler first, so a rebound text no longer follows the
            // old node.
            if (_boundStorageNode != null && _propogation != BindPropogation.None)
                _boundStorageNode.onChange -= node_OnChangeEvent;

            if (node == null)
            {
                _boundStorageNode = null;
                _propogation = BindPropogation.None;
            }
            else
            {
                _boundStorageNode = node;
                _propogation = propogation;
                if (propogation == BindPropogation.OnStoreChange || propogation == BindPropogation.Bidirectional)
                    node.onChange += node_OnChangeEvent;
                if (propogation == BindPropogation.OnUIChange || propogation == BindPropogation.Bidirectional)
                    this.onChange += Text_onChange;

                // Copies the node's current value into the text at once, so the display starts in
                // step with the node.
                node_OnChangeEvent(new ClientEventArgs(node));
            }
        }

        /// <summary>
        /// Acts only when the event's sender is a StorageNode. The flag stops node_OnChangeEvent
        /// from writing the same value back.
        /// </summary>
        private void Text_onChange(ClientEventArgs args)
        {
            StorageNode node = args.sender as StorageNode;
            if (_localEventsEnabled && node != null)
            {
                _localEventsEnabled = false;
                node.value = this.text;
                _localEventsEnabled = true;
            }
        }

        /// <summary>
        /// Copies the node's value in through the text setter, so layout, bounds and change
        /// handling follow. A value that is not a string becomes null text.
        /// </summary>
        private void node_OnChangeEvent(ClientEventArgs args)
        {
            StorageNode node = args.sender as StorageNode;
            if (_localEventsEnabled && node != null)
            {
                _localEventsEnabled = false;
                this.text = node.value as string;
                _localEventsEnabled = true;
            }
        }

        #endregion
    }
}
