/*
 * Implements a clickable widget whose child image and text nodes are rebuilt from its current type
 * and its enabled, focus and selected state each time one of these changes. Check, radio and
 * command buttons fall back to bitmaps that are loaded once from the application store and shared
 * by every instance. Simple buttons show only the bitmaps given to them, and they drop their image
 * child when no bitmap fits the current state. A per-state bitmap can come from a field set
 * directly, or from a storage node bound through the store-path setters, whose change events flow
 * through node_OnChangeEvent into UpdateVisuals. Layout goes to the base horizontal layout for
 * side-by-side alignments and is computed in LayoutChildren for the image-under-text alignments.
 */
using System;

using GARREREN.LORRILIO.PocketPiccolo;

using ValsaVio.Runtime.Interop;
using ValsaVio.Client.WrappedTypes;
using ValsaVio.Diagnostics;

namespace ValsaVio.Client
{
    /// <summary>
    /// A button that comes in 4 types (simple, command, check, radio). Simple buttons have an
    /// image and/or text which can be controlled and displayed depending on the state. Command,
    /// check and radio buttons have visuals (images) automatically, Button.image shouldn't be
    /// changed for them.
    /// 
    /// Button alignment can be controlled to be either, left, right, below-left or below-center
    /// (see Button.contentAlignment for more information). However, command, check and radio
    /// buttons must always maintain left or right alignment.
    /// </summary>
    /// <seealso cref="Button.type">
    /// <seealso cref="Button.contentAlignment"> 
    [ScriptExport]
    public class Button : Group
    {
        // ==============
        // = Constants
        // ==============
        private const ContentAlignment DEFAULT_CONTENT_ALIGNMENT = ContentAlignment.imageUnderTextCenter;

        /// <summary>
        /// Every Button starts out referring to these same Font and Color objects until font,
        /// textColor or disabledTextColor is assigned on it.
        /// </summary>
        private static Font DEFAULT_FONT = new Font("Segoe Condensed", 10f, System.Drawing.FontStyle.Regular);
        private static Color DEFAULT_TEXT_COLOR = new Color(Constants.WIDGET_ENABLED_TEXT_COLOR);
        private static Color DEFAULT_DISABLED_TEXT_COLOR = new Color(Constants.WIDGET_DISABLED_TEXT_COLOR);

        /// <summary>
        /// Names the six per-state image slots that Bind can attach a storage node to; each value
        /// selects one of the *ImageBoundStorageNode fields below.
        /// </summary>
        private enum BoundField
        {
            EnabledImage,
            EnabledFocusedImage,
            DisabledImage,
            SelectedEnabledImage,
            SelectedEnabledFocusedImage,
            SelectedDisabledImage
        }

        // ================
        // = Member Fields
        // ================
        private ButtonType _type;
        /// <summary>
        /// _image and _text are created on demand by EnsureImageExistence and EnsureTextExistence
        /// and may be null. UpdateVisuals removes them from the node tree and sets them back to
        /// null when their state has nothing to show.
        /// </summary>
        protected Image _image;
        protected Text _text;
        private ContentAlignment _contentAlignment;
        /// <summary>
        /// Only check and radio buttons draw _selected; the simple and command branches of
        /// UpdateVisuals never read it.
        /// </summary>
        private bool _selected;
        /// <summary>
        /// _string holds the text the caller set, while _text is the display node built from it; a
        /// null _string removes that node.
        /// </summary>
        private String _string;

        /// <summary>
        /// Per-instance bitmaps for each state. For check, radio and command buttons a null entry
        /// falls back to the shared static bitmap for that state; for simple buttons a null entry
        /// means no image is shown in that state. Each paired *StorePath string only records the
        /// value last passed to its setter.
        /// </summary>
        private ZZBitmap _enabledBitmap;
        private String _enabledBitmapStorePath;
        private ZZBitmap _enabledFocusedBitmap;
        private String _enabledFocusedBitmapStorePath;
        private ZZBitmap _disabledBitmap;
        private String _disabledBitmapStorePath;
        private ZZBitmap _selectedEnabledBitmap;
        private String _selectedEnabledBitmapStorePath;
        private ZZBitmap _selectedEnabledFocusedBitmap;
        private String _selectedEnabledFocusedBitmapStorePath;

        private ZZBitmap _selectedDisabledBitmap;
        private String _selectedDisabledBitmapStorePath;

        private Font _font = DEFAULT_FONT;
        private Color _enabledTextColor = DEFAULT_TEXT_COLOR;
        private Color _disabledTextColor = DEFAULT_DISABLED_TEXT_COLOR;

        // store
        private IStorageNode _store;

        // static member fields
        private static ZZBitmap _commandImage;
        /// <summary>
        /// These are shared by all buttons and loaded once by Initialize, which treats a null
        /// _commandImage as the sign that they are not loaded yet.
        /// </summary>
        private static ZZBitmap _commandFocusedImage;
        private static ZZBitmap _commandDisabledImage;

        private static ZZBitmap _emptyButtonImage;
        private static ZZBitmap _emptyButtonFocusedImage;
        private static ZZBitmap _emptyButtonDisabledImage;

        private static ZZBitmap _checkImage;
        private static ZZBitmap _checkFocusedImage;
        private static ZZBitmap _checkSelectedImage;
        private static ZZBitmap _checkSelectedFocusedImage;
        private static ZZBitmap _checkDisabledImage;
        private static ZZBitmap _checkSelectedDisabledImage;

        private static ZZBitmap _radioImage;
        private static ZZBitmap _radioFocusedImage;
        private static ZZBitmap _radioSelectedImage;
        private static ZZBitmap _radioSelectedFocusedImage;
        private static ZZBitmap _radioDisabledImage;
        private static ZZBitmap _radioSelectedDisabledImage;

        // bindednodes
        private IStorageNode _enabledImageBoundStorageNode;
        /// <summary>
        /// The storage nodes currently bound to each image slot; node_OnChangeEvent compares an
        /// event's sender against these to decide which bitmap field to refresh.
        /// </summary>
        private IStorageNode _enabledFocusedImageBoundStorageNode;
        private IStorageNode _disabledImageBoundStorageNode;
        private IStorageNode _selectedEnabledImageBoundStorageNode;
        private IStorageNode _selectedEnabledFocusedImageBoundStorageNode;
        private IStorageNode _selectedDisabledImageBoundStorageNode;

        // propogation
        private Drawable.BindPropogation _propogation = Drawable.BindPropogation.None;

        // to guard against infinite recursion
        private bool _localEventsEnabled = true;

        #region width & height
        /// <summary>
        /// Button dimensions can't be set by public because they are automatically decided
        /// by the size of buttom image or text
        /// </summary>
        public override float width
        {
            get { return base.width; }
            // Size is derived from the image and text in LayoutChildren, so outside assignments to
            // width, height or setBounds are only logged and otherwise ignored.
            set { LOG.INFO("Can't set width of Button"); }
        }

        public override float height
        {
            get { return base.height; }
            set { Diagnostics.LOG.INFO("Can't set height of Button"); }
        }

        public override void setBounds(float x, float y, float width, float height)
        {
            Diagnostics.LOG.INFO("Can't set bounds of button - set x and y separately if you want to specify it's position");
        }
        #endregion

        #region type
        /// <summary>
        /// Type of Button. Possible values are:
        /// 
        /// Button.Type.Simple
        /// Button.Type.Command
        /// Button.Type.Check
        /// Button.Type.Radio
        /// 
        /// Simple - Button has an image and/or text which can be controlled and displayed
        ///          depending on the state.
        /// Command - no contentAlignment can be applied, image for command-button can't be set
        /// Check, Radio - no contentAlignment can be applied, image for check button can't be set;
        ///                selected (on/off) state is maintained as well (null otherwise) 
        /// </summary>
        [ScriptExport]
        public virtual ButtonType type
        {
            get { return _type; }
            // The type is stored before any alignment change so that the contentAlignment setter
            // validates against the new type. An alignment other than imageLeft or imageRight is
            // replaced by imageLeft, and that assignment raises its own OnChange before the one at
            // the end.
            set
            {
                _type = value;
                switch (_type)
                {
                    case ButtonType.simple:
                        break;
                    case ButtonType.command:
                        // The image child is created here because UpdateVisuals assigns to _image
                        // for command, check and radio buttons without checking it for null.
                        EnsureImageExistence();
                        if (_contentAlignment != ContentAlignment.imageLeft &&
                            _contentAlignment != ContentAlignment.imageRight)
                        {
                            contentAlignment = ContentAlignment.imageLeft;
                        }
                        break;
                    case ButtonType.check:
                        EnsureImageExistence();
                        if (_contentAlignment != ContentAlignment.imageLeft &&
                            _contentAlignment != ContentAlignment.imageRight)
                        {
                            contentAlignment = ContentAlignment.imageLeft;
                        }
                        break;
                    case ButtonType.radio:
                        EnsureImageExistence();
                        if (_contentAlignment != ContentAlignment.imageLeft &&
                            _contentAlignment != ContentAlignment.imageRight)
                        {
                            contentAlignment = ContentAlignment.imageLeft;
                        }
                        break;
                }

                UpdateVisuals();
                OnChange();
            }
        }
        #endregion

        #region text
        /// <summary>
        /// The string displayed on the button.
        /// </summary>
        [ScriptExport]
        public String text
        {
            get { return _string; }
            // Assigning null removes the text node on the next UpdateVisuals; any other value
            // creates the node if needed and copies color and font into it.
            set
            {
                _string = value;
                UpdateVisuals();
                OnChange();
            }
        }
        #endregion

        #region textColor
        /// <summary>
        /// color of the text for this button
        /// </summary>
        [ScriptExport]
        public Color textColor
        {
            get { return _enabledTextColor; }
            // Only the color that matches the current enabled state is pushed to the text node, so
            // a change to the other color shows once enabled flips.
            set { _enabledTextColor = value; UpdateVisuals(); OnChange(); }
        }

        [ScriptExport]
        public Color disabledTextColor
        {
            get { return _disabledTextColor; }
            set { _disabledTextColor = value; UpdateVisuals(); OnChange(); }
        }
        #endregion

        #region font
        /// <summary>
        /// font used for text rendering
        /// </summary>
        [ScriptExport]
        public Font font
        {
            get { return _font; }
            set { _font = value; UpdateVisuals(); OnChange(); }
        }
        #endregion

        #region storepaths
        /// <summary>
        /// storePaths of images used differentiated by state
        /// </summary>
        [ScriptExport]
        public String enabledImageStorePath
        {
            get { return _enabledBitmapStorePath; }
            // The path is resolved through the button store and bound with OnStoreChange, so the
            // bitmap follows later changes to that node. Bind also reads the node's current value
            // at once, and the path string is recorded only after Bind returns.
            set
            {
                // Constructors that take no store leave _store unset, so on those buttons every
                // store-path setter fails this requirement.
                CONSTRAINT.REQUIRE(_store != null, "Can't set storePath because Button store is null");

                Bind(BoundField.EnabledImage, _store.getNode(value), Drawable.BindPropogation.OnStoreChange);
                _enabledBitmapStorePath = value;
            }
        }

        [ScriptExport]
        public String enabledFocusedImageStorePath
        {
            get { return _enabledFocusedBitmapStorePath; }
            set
            {
                CONSTRAINT.REQUIRE(_store != null, "Can't set storePath because Button store is null");

                // Same binding flow as enabledImageStorePath; this slot is used while the button
                // is enabled and has focus.
                Bind(BoundField.EnabledFocusedImage, _store.getNode(value), Drawable.BindPropogation.OnStoreChange);
                _enabledFocusedBitmapStorePath = value;
            }
        }

        [ScriptExport]
        public String disabledImageStorePath
        {
            get { return _disabledBitmapStorePath; }
            set 
            {
                CONSTRAINT.REQUIRE(_store != null, "Can't set storePath because Button store is null");

                // The disabled slot is chosen whenever enabled is false, regardless of focus.
                Bind(BoundField.DisabledImage, _store.getNode(value), Drawable.BindPropogation.OnStoreChange);
                _disabledBitmapStorePath = value;
            }
        }

        [ScriptExport]
        public String selectedEnabledImageStorePath
        {
            get { return _selectedEnabledBitmapStorePath; }
            set 
            {
                CONSTRAINT.REQUIRE(_store != null, "Can't set storePath because Button store is null");

                // The selected-* slots are drawn only by check and radio buttons, so binding them
                // on a simple or command button has no visible effect.
                Bind(BoundField.SelectedEnabledImage, _store.getNode(value), Drawable.BindPropogation.OnStoreChange);
                _selectedEnabledBitmapStorePath = value;
            }
        }
        
        [ScriptExport]
        public String selectedEnabledFocusedImageStorePath
        {
            get { return _selectedEnabledFocusedBitmapStorePath; }
            set 
            {
                CONSTRAINT.REQUIRE(_store != null, "Can't set storePath because Button store is null");

                Bind(BoundField.SelectedEnabledFocusedImage, _store.getNode(value), Drawable.BindPropogation.OnStoreChange);
                _selectedEnabledFocusedBitmapStorePath = value;
            }
        }
       
        [ScriptExport]
        public String selectedDisabledImageStorePath
        {
            get { return _selectedDisabledBitmapStorePath; }
            set 
            {
                CONSTRAINT.REQUIRE(_store != null, "Can't set storePath because Button store is null");

                Bind(BoundField.SelectedDisabledImage, _store.getNode(value), Drawable.BindPropogation.OnStoreChange);
                _selectedDisabledBitmapStorePath = value;
            }
        }
        #endregion

        public override bool focusable
        {
            get { return base.focusable; }
            // Disabling hides any tooltip shown for this button when it is attached to a canvas,
            // then redraws so the disabled bitmaps and text color take effect.
            set { base.focusable = value;
                  if(!value && canvas != null)
                      canvas.HideToolTip(this);
                  UpdateVisuals();
            }
        }

        /// <summary>
        /// enabled is another name for focusable: a button that cannot take focus is drawn as
        /// disabled, and while disabled it ignores changes to selected.
        /// </summary>
        [ScriptExport]
        public bool enabled
        {
            get { return focusable; }
            set { focusable = value; }
        }

        #region selected
        /// <summary>
        /// This should only be applied to Check and Radio buttons. Setting this value
        /// to true for Radio button will set the button to show as check. For Check
        /// buttons, switches check state.
        /// </summary>
        [ScriptExport]
        public bool selected
        {
            get { return _selected; }
            set
            {
                // Changes are ignored while disabled or when the value is unchanged, so OnChange
                // fires only on a real transition.
                if (enabled && value != _selected)
                {
                    _selected = value;
                    UpdateVisuals();

                    // deselect any other radio buttons on the screen
                    if (_type == ButtonType.radio && _selected)
                    {
                        if (this.Parent != null)
                        {
                            foreach (PNode child in this.Parent.ChildrenReference)
                            {
                                // check if other radio button is also a child of same parent and deselect it
                                if (child is Button)
                                {
                                    Button other = child as Button;
                                    if (other != this && other.type == ButtonType.radio)
                                        other.selected = false;
                                }
                            }
                        }
                    }

                    OnChange();
                }
            }
        }
        #endregion

        #region setTransparentIndex
        [ScriptExport]
        public void setTransparentIndex(int x, int y)
        {
            // The image child is created if it is missing, so the index can be applied before a
            // bitmap is set. On a simple button with no bitmap for its current state, the next
            // UpdateVisuals removes that image again.
            EnsureImageExistence();
            _image.setTransparentIndex(x, y);
        }
        #endregion

        #region contentAlignment
        /// <summary>
        /// Content alignment defines the placement of image with respect to text.
        /// It also defines alignment of the internal image (if it exists) with respect
        /// to the button.
        /// </summary>
        [ScriptExport]
        public virtual ContentAlignment contentAlignment
        {
            get { return _contentAlignment; }
            set 
            {
                // Command, check and radio buttons accept only the two side-by-side alignments.
                if (_type == ButtonType.check || _type == ButtonType.radio || _type == ButtonType.command)
                {
                    CONSTRAINT.REQUIRE(value == ContentAlignment.imageLeft ||
                                       value == ContentAlignment.imageRight, "Check, Radio and Command Buttons must have contentAlignment of ImageLeft or ImageRight");
                }

                _contentAlignment = value;
                // For the side-by-side cases the child order carries the alignment.
                // EnsureChildOrder puts the image first for imageLeft and the text first for
                // imageRight, while the switch below gives both cases the same horizontal layout.
                EnsureChildOrder();

                // Image-under-text alignments switch to manual layout, and their positions are
                // computed in LayoutChildren.
                switch (_contentAlignment)
                {
                    case ContentAlignment.imageLeft:
                    case ContentAlignment.imageRight:
                        SetLayout(Layout.horizontal, null);
                        break;
                    case ContentAlignment.imageUnderTextLeft:
                    case ContentAlignment.imageUnderTextCenter:
                        SetLayout(Layout.manual, null);
                        break;
                }
                OnChange();
            }
        }
        #endregion

        // ================
        // = Constructors
        // ================
        #region Constructors
        internal Button(IStorageNode store, ButtonType t)
        {
            // Initialize runs first so the shared bitmaps exist and focusable is true before the
            // type setter calls UpdateVisuals. It applies the default alignment while _type still
            // holds its initial value, and the type assignment afterward may replace that
            // alignment with imageLeft.
            Initialize();
            _store = store;
            type = t;
        }

        /// <summary>
        /// The store is assigned before the type and the paths, because the path setters require
        /// it.
        /// </summary>
        internal Button(IStorageNode store, ButtonType t, String imagePath, String disabledImagePath, String txt)
        {
            Initialize();
            _store = store;
            type = t;

            // Both paths are bound for live updates, and binding reads each node's current value
            // at once, so the images are in place before the text is set.
            this.enabledImageStorePath = imagePath;
            this.disabledImageStorePath = disabledImagePath;

            // The text goes straight into the field, so this constructor raises no OnChange for it
            // and calls UpdateVisuals itself.
            _string = txt;
            UpdateVisuals();
        }

        /// <summary>
        /// Without a store, this button's images can come only from the shared defaults or from the
        /// internal bitmap properties, not from store paths.
        /// </summary>
        internal Button(ButtonType t)
        {
            Initialize();
            type = t;
        }

        internal Button(ButtonType t, String txt)
        {
            Initialize();
            type = t;
            _string = txt;
            UpdateVisuals();
        }

        internal Button(IStorageNode store, ButtonType t, String txt)
        {
            Initialize();
            _store = store;
            type = t;
            _string = txt;
            UpdateVisuals();
        }

        /// <summary>
        /// The bitmaps are assigned after the type, so the type setter redraws with defaults and
        /// the final UpdateVisuals replaces them. Any of the three may be null and then follows the
        /// fallback rules of UpdateVisuals.
        /// </summary>
        internal Button(ButtonType t, ZZBitmap enabledBmp, ZZBitmap focusedBmp, ZZBitmap disabledBmp)
        {
            Initialize();
            type = t;
            _enabledBitmap = enabledBmp;
            _enabledFocusedBitmap = focusedBmp;
            _disabledBitmap = disabledBmp;
            UpdateVisuals();
        }

        private void Initialize()
        {
            // The shared bitmaps load only on the first construction, keyed on _commandImage;
            // every button then gets the default alignment and starts enabled.
            if (_commandImage == null)
            {
                // All shared bitmaps are read from the application-wide store, not from the
                // per-button store passed to the constructors.
                StorageNode fileSystem = ValsaVioControl.Store;
                String buttonLibraryPath = "/UI/Common/";
                _checkImage = fileSystem.BitmapItem(buttonLibraryPath + "CheckBox");
                _checkFocusedImage = fileSystem.BitmapItem(buttonLibraryPath + "CheckBox-Focused");
                _checkSelectedImage = fileSystem.BitmapItem(buttonLibraryPath + "CheckBox-Checked");
                _checkSelectedFocusedImage = fileSystem.BitmapItem(buttonLibraryPath + "CheckBox-Checked-Focused");
                _checkDisabledImage = fileSystem.BitmapItem(buttonLibraryPath + "CheckBox-Disabled");
                _checkSelectedDisabledImage = fileSystem.BitmapItem(buttonLibraryPath + "CheckBox-Checked-Disabled");

                _radioImage = fileSystem.BitmapItem(buttonLibraryPath + "RadioButton");
                _radioFocusedImage = fileSystem.BitmapItem(buttonLibraryPath + "RadioButton-Focused");
                _radioSelectedImage = fileSystem.BitmapItem(buttonLibraryPath + "RadioButton-Checked");
                _radioSelectedFocusedImage = fileSystem.BitmapItem(buttonLibraryPath + "RadioButton-Checked-Focused");
                _radioDisabledImage = fileSystem.BitmapItem(buttonLibraryPath + "RadioButton-Disabled");
                _radioSelectedDisabledImage = fileSystem.BitmapItem(buttonLibraryPath + "RadioButton-Checked-Disabled");

                _commandImage = fileSystem.BitmapItem(buttonLibraryPath + "Command");
                _commandFocusedImage = fileSystem.BitmapItem(buttonLibraryPath + "Command-Focused");
                _commandDisabledImage = fileSystem.BitmapItem(buttonLibraryPath + "Command-Disabled");

                _emptyButtonImage = fileSystem.BitmapItem(buttonLibraryPath + "EmptyButton");
                _emptyButtonFocusedImage = fileSystem.BitmapItem(buttonLibraryPath + "EmptyButton-Focused");
                _emptyButtonDisabledImage = fileSystem.BitmapItem(buttonLibraryPath + "EmptyButton-Disabled");
            }
            this.contentAlignment = DEFAULT_CONTENT_ALIGNMENT;

            focusable = true;
        }
        #endregion

        // ==================
        // = Event Handlers
        // ==================

        /// <summary>
        /// Position from which a tooltip will be displayed for this button
        /// </summary>
        public override ClientUtil.PointF ToolTipPosition
        {
            get
            {
                // The tooltip anchors at the bottom-right corner of the image when there is one.
                // For example, an image at (10, 5) sized 16 by 16 gives (26, 21). Without an
                // image, the base position is used.
                if (_image == null)
                    return base.ToolTipPosition;

                return new ClientUtil.PointF(_image.X + _image.Width, _image.Y + _image.Height);
            }
        }

        /// <summary>
        /// Focus decides between the focused and unfocused bitmaps, so both focus events redraw.
        /// </summary>
        public override void OnFocusGained()
        {
            base.OnFocusGained();
            UpdateVisuals();
        }

        public override void OnFocusLost()
        {
            base.OnFocusLost();
            UpdateVisuals();
        }

        #region Properties
        /// <summary>
        /// These internal setters replace a state bitmap directly and redraw. If that slot is also
        /// bound to a storage node, the node's next change event overwrites the value set here.
        /// </summary>
        internal ZZBitmap EnabledBitmap
        {
            get { return _enabledBitmap; }
            set
            {
                _enabledBitmap = value;
                UpdateVisuals();
            }
        }

        internal ZZBitmap EnabledFocusedBitmap
        {
            get { return _enabledFocusedBitmap; }
            set
            {
                _enabledFocusedBitmap = value;
                UpdateVisuals();
            }
        }

        internal ZZBitmap DisabledBitmap
        {
            get { return _disabledBitmap; }
            set
            {
                _disabledBitmap = value;
                UpdateVisuals();
            }
        }

        internal ZZBitmap SelectedEnabledBitmap
        {
            get { return _selectedEnabledBitmap; }
            set
            {
                _selectedEnabledBitmap = value;
                UpdateVisuals();
            }
        }

        internal ZZBitmap SelectedEnabledFocusedBitmap
        {
            get { return _selectedEnabledFocusedBitmap; }
            set
            {
                _selectedEnabledFocusedBitmap = value;
                UpdateVisuals();
            }
        }

        internal ZZBitmap SelectedDisabledBitmap
        {
            get { return _selectedDisabledBitmap; }
            set
            {
                _selectedDisabledBitmap = value;
                UpdateVisuals();
            }
        }

        /// <summary>
        /// Exposes the shared empty-button bitmaps loaded in Initialize to other code in the
        /// assembly.
        /// </summary>
        internal ZZBitmap EmptyButtonImage
        {
            get { return _emptyButtonImage; }
        }

        internal ZZBitmap EmptyButtonFocusedImage
        {
            get { return _emptyButtonFocusedImage; }
        }

        internal ZZBitmap EmptyButtonDisabledImage
        {
            get { return _emptyButtonDisabledImage; }
        }
        #endregion


        /// <summary>
        /// Creates the image child only once, marks it not pickable and reorders the children to
        /// match the current alignment.
        /// </summary>
        internal void EnsureImageExistence()
        {
            if (_image == null)
            {
                _image = new Image();
                _image.Pickable = false;
                AddChild(_image);
                EnsureChildOrder();
            }
        }

        /// <summary>
        /// Creates the text node only once, seeded with the enabled color; UpdateVisuals overwrites
        /// its color, text and font right after creating it.
        /// </summary>
        internal void EnsureTextExistence()
        {
            if (_text == null)
            {
                _text = new Text();
                _text.Pickable = false;
                _text.textColor = _enabledTextColor;
                AddChild(_text);
                EnsureChildOrder();
            }
        }

        /// <summary>
        /// Moves at most one child: the image to index 0 for imageLeft and both image-under-text
        /// alignments, or the text to index 0 for imageRight. Nothing is done when the child to
        /// move is null or already first.
        /// </summary>
        internal void EnsureChildOrder()
        {
            switch (_contentAlignment)
            {
                case ContentAlignment.imageLeft:
                case ContentAlignment.imageUnderTextLeft:
                case ContentAlignment.imageUnderTextCenter:
                    if (_image != null && ChildrenReference[0] != _image)
                    {
                        AddChild(0, _image);
                    }
                    break;
                case (ContentAlignment.imageRight):
                        if (_text != null && ChildrenReference[0] != _text)
                        {
                            AddChild(0, _text);
                        }
                    break;
            }
        }

        /// <summary>
        /// Picks the image for the current type and state, then syncs the text node. Disabled
        /// outranks focus: a disabled, selected check button shows _selectedDisabledBitmap or the
        /// shared checked-disabled bitmap, whatever its focus.
        /// </summary>
        private void UpdateVisuals()
        {
            switch (_type)
            {
                // For check and radio buttons, each of the six states uses the per-instance bitmap
                // if one is set and the shared bitmap otherwise.
                case ButtonType.check:
                    if (enabled)
                    {
                        if (hasFocus)
                        {
                            if (_selected) _image.ZZBitmap = (_selectedEnabledFocusedBitmap == null) ? _checkSelectedFocusedImage : _selectedEnabledFocusedBitmap;
                            else _image.ZZBitmap = (_enabledFocusedBitmap == null) ? _checkFocusedImage : _enabledFocusedBitmap;
                        }
                        else
                        {
                            if (_selected) _image.ZZBitmap = (_selectedEnabledBitmap == null) ? _checkSelectedImage : _selectedEnabledBitmap;
                            else _image.ZZBitmap = (_enabledBitmap == null) ? _checkImage : _enabledBitmap;
                        }
                    }
                    else
                    {
                        if (_selected) _image.ZZBitmap = (_selectedDisabledBitmap == null) ? _checkSelectedDisabledImage : _selectedDisabledBitmap;
                        else _image.ZZBitmap = (_disabledBitmap == null) ? _checkDisabledImage : _disabledBitmap;
                    }
                    break;

                case ButtonType.radio:
                    if (enabled)
                    {
                        if (hasFocus)
                        {
                            if (_selected) _image.ZZBitmap = (_selectedEnabledFocusedBitmap == null) ? _radioSelectedFocusedImage : _selectedEnabledFocusedBitmap;
                            else _image.ZZBitmap = (_enabledFocusedBitmap == null) ? _radioFocusedImage : _enabledFocusedBitmap;
                        }
                        else
                        {
                            if (_selected) _image.ZZBitmap = (_selectedEnabledBitmap == null) ? _radioSelectedImage : _selectedEnabledBitmap;
                            else _image.ZZBitmap = (_enabledBitmap == null) ? _radioImage : _enabledBitmap;
                        }
                    }
                    else
                    {
                        if (_selected) _image.ZZBitmap = (_selectedDisabledBitmap == null) ? _radioSelectedDisabledImage : _selectedDisabledBitmap;
                        else _image.ZZBitmap = (_disabledBitmap == null) ? _radioDisabledImage : _disabledBitmap;
                    }
                    break;

                // Command buttons have no selected state, so only three bitmaps apply.
                case ButtonType.command:
                    if (enabled)
                    {
                        if (hasFocus) _image.ZZBitmap = (_enabledFocusedBitmap == null) ? _commandFocusedImage : _enabledFocusedBitmap;
                        else _image.ZZBitmap = (_enabledBitmap == null) ? _commandImage : _enabledBitmap;
                    }
                    else
                        _image.ZZBitmap = (_disabledBitmap == null) ? _commandDisabledImage : _disabledBitmap;
                    break;
                // Simple buttons have no shared fallback. For example, an enabled, unfocused
                // button with only _enabledBitmap set shows that bitmap. If it gains focus while
                // _enabledFocusedBitmap is null, the image child is removed and _image stays null
                // until a state with a bitmap returns.
                case ButtonType.simple:
                    ZZBitmap bitmapToShow;
                    if (enabled)
                    {
                        if (hasFocus) bitmapToShow = _enabledFocusedBitmap;
                        else bitmapToShow = _enabledBitmap;
                    }
                    else
                    {
                        bitmapToShow = _disabledBitmap;
                    }

                    if (bitmapToShow != null)
                        EnsureImageExistence();

                    if (_image != null)
                    {
                        if (bitmapToShow == null)
                        {
                            _image.RemoveFromParent();
                            _image = null;
                        }
                        else
                            _image.ZZBitmap = bitmapToShow;
                    }
                    break;
            }
            // Transparency is reapplied on every redraw, so it also covers an image that was just
            // created above.
            if (_image != null) _image.SetTransparentColor(true, Constants.WIDGET_TRANSPARENT_COLOR);

            // The text color follows only the enabled state; focus and selection do not change it.
            Color textColorToShow;
            if (enabled) textColorToShow = _enabledTextColor;
            else textColorToShow = _disabledTextColor;

            // The text node follows _string the way the simple image follows its bitmap: it is
            // created when a string exists and is removed and set to null when the string is null.
            if (_string != null)
                EnsureTextExistence();

            if (_text != null)
            {
                if (_string == null)
                {
                    _text.RemoveFromParent();
                    _text = null;
                }
                else
                {
                    _text.textColor = textColorToShow;
                    _text.text = _string;
                    _text.font = _font;
                }
            }
        }

        /// <summary>
        /// Positions children only for the two image-under-text alignments; the side-by-side ones
        /// go to the base layout. The button's bounds take the larger width and the larger height
        /// of the children, not their sum, because the text is placed over the image, not beside
        /// it.
        /// </summary>
        public override void LayoutChildren()
        {
            switch (_contentAlignment)
            {
                case ContentAlignment.imageUnderTextLeft:
                case ContentAlignment.imageUnderTextCenter:
                    {
                        float max_width = 0;
                        float max_height = 0;
                        if (_image != null)
                        {
                            _image.X = X;
                            _image.Y = Y;
                            max_width = _image.Width;
                            max_height = _image.Height;
                        }

                        if (_text != null)
                        {
                            if (_image == null)
                            {
                                _text.X = X;
                                _text.Y = Y;
                                max_width = _text.Width;
                                max_height = _text.Height;
                            }
                            else
                            {
                                switch (_contentAlignment)
                                {
                                    case ContentAlignment.imageUnderTextLeft:
                                        _text.X = X;
                                        break;
                                    case ContentAlignment.imageUnderTextCenter:
                                        // Centers the text horizontally over the image. Example:
                                        // with an image 40 by 20 and text 30 by 10, X + 20 - 15
                                        // puts the text 5 right of X, the next line puts it 5
                                        // below Y, and the bounds become 40 by 20.
                                        _text.X = X + (_image.Width / 2) - (_text.Width / 2);
                                        break;
                                }
                                // Vertical placement centers the text on the image height for both
                                // image-under-text alignments.
                                _text.Y = Y + _image.Height / 2 - _text.Height / 2;
                                max_width = (_text.Width > max_width) ? _text.Width : max_width;
                                max_height = (_text.Height > max_height) ? _text.Height : max_height;
                            }
                        }

                        // Sizing goes through SetBounds because this class's public setBounds
                        // override only logs.
                        SetBounds(X, Y, max_width, max_height);
                        break;
                    }

                case ContentAlignment.imageLeft:
                case ContentAlignment.imageRight:
                    base.LayoutChildren();
                    break;
            }
        }

        public override bool OnClick()
        {
            // Selection changes only when base.OnClick returns true, and that result is passed on
            // unchanged. A disabled button still ignores the change in the selected setter.
            bool clickFollowedToChildren = base.OnClick();

            if (clickFollowedToChildren)
            {
                switch (_type)
                {
                    case ButtonType.check:
                        selected = !selected;
                        break;

                    // A click only ever selects a radio button; a radio button is cleared only
                    // when a sibling radio button is selected.
                    case ButtonType.radio:
                        selected = true;
                        break;
                }
            }

            return clickFollowedToChildren;
        }

        /// <summary>
        /// Attaches a storage node to one image slot. The steps run in this order: drop the old
        /// node's handler for that slot, store the new node or null, subscribe when propagation is
        /// OnStoreChange, then call the handler once so the bitmap matches the node at once.
        /// </summary>
        private void Bind(BoundField field, IStorageNode node, Drawable.BindPropogation propogation)
        {
            // Only the store-to-button direction is supported; any propagation value other than
            // None or OnStoreChange fails this requirement.
            CONSTRAINT.REQUIRE(propogation == Drawable.BindPropogation.None ||
                               propogation == Drawable.BindPropogation.OnStoreChange, "Button data binding doesn't support propogating changes from UI to store");

            // The old handler is removed only while _propogation is not None. _propogation is a
            // single value shared by all six slots, and the latest Bind call sets it.
            if (field == BoundField.EnabledImage && _enabledImageBoundStorageNode != null &&
                _propogation != Drawable.BindPropogation.None)
            {
                _enabledImageBoundStorageNode.onChange -= node_OnChangeEvent;
            }
            else if (field == BoundField.EnabledFocusedImage && _enabledFocusedImageBoundStorageNode != null &&
                _propogation != Drawable.BindPropogation.None)
            {
                _enabledFocusedImageBoundStorageNode.onChange -= node_OnChangeEvent;
            }
            else if (field == BoundField.DisabledImage && _disabledImageBoundStorageNode != null &&
                _propogation != Drawable.BindPropogation.None)
            {
                _disabledImageBoundStorageNode.onChange -= node_OnChangeEvent;
            }
            else if (field == BoundField.SelectedEnabledImage && _selectedEnabledImageBoundStorageNode != null &&
                _propogation != Drawable.BindPropogation.None)
            {
                _selectedEnabledImageBoundStorageNode.onChange -= node_OnChangeEvent;
            }
            else if (field == BoundField.SelectedEnabledFocusedImage && _selectedEnabledFocusedImageBoundStorageNode != null &&
                _propogation != Drawable.BindPropogation.None)
            {
                _selectedEnabledFocusedImageBoundStorageNode.onChange -= node_OnChangeEvent;
            }
            else if (field == BoundField.SelectedDisabledImage && _selectedDisabledImageBoundStorageNode != null &&
                _propogation != Drawable.BindPropogation.None)
            {
                _selectedDisabledImageBoundStorageNode.onChange -= node_OnChangeEvent;
            }

            // A null node clears the slot's binding and resets _propogation to None; the bitmap
            // field itself keeps its last value.
            if (node == null)
            {
                if (field == BoundField.EnabledImage)
                {
                    _enabledImageBoundStorageNode = null;
                }
                else if (field == BoundField.EnabledFocusedImage)
                {
                    _enabledFocusedImageBoundStorageNode = null;
                }
                else if (field == BoundField.DisabledImage)
                {
                    _disabledImageBoundStorageNode = null;
                }
                else if (field == BoundField.SelectedEnabledImage)
                {
                    _selectedEnabledImageBoundStorageNode = null;
                }
                else if (field == BoundField.SelectedEnabledFocusedImage)
                {
                    _selectedEnabledFocusedImageBoundStorageNode = null;
                }
                else if (field == BoundField.SelectedDisabledImage)
                {
                    _selectedDisabledImageBoundStorageNode = null;
                }
                _propogation = Drawable.BindPropogation.None;
            }
            else
            {

                if (field == BoundField.EnabledImage)
                {
                    _enabledImageBoundStorageNode = node;
                }
                else if (field == BoundField.EnabledFocusedImage)
                {
                    _enabledFocusedImageBoundStorageNode = node;
                }
                else if (field == BoundField.DisabledImage)
                {
                    _disabledImageBoundStorageNode = node;
                }
                else if (field == BoundField.SelectedEnabledImage)
                {
                    _selectedEnabledImageBoundStorageNode = node;
                }
                else if (field == BoundField.SelectedEnabledFocusedImage)
                {
                    _selectedEnabledFocusedImageBoundStorageNode = node;
                }
                else if (field == BoundField.SelectedDisabledImage)
                {
                    _selectedDisabledImageBoundStorageNode = node;
                }

                _propogation = propogation;
                if (propogation == Drawable.BindPropogation.OnStoreChange)
                    node.onChange += node_OnChangeEvent;

                // The handler is called directly even when propagation is None, so a one-off Bind
                // still copies the node's current value.
                node_OnChangeEvent(new ClientEventArgs(node));
            }
        }

        /// <summary>
        /// Copies a bound node's value into the matching bitmap field and redraws.
        /// _localEventsEnabled stays false while this runs, so a change raised during the update
        /// does not re-enter it. Senders that are not StorageNode instances are ignored.
        /// </summary>
        private void node_OnChangeEvent(ClientEventArgs e)
        {
            StorageNode node = e.sender as StorageNode;

            if (_localEventsEnabled && node != null)
            {
                _localEventsEnabled = false;

                // Slots are checked in a fixed order, so a node bound to two slots updates only
                // the first match. A value that is not a ZZBitmap becomes null, which means the
                // shared default for check, radio and command buttons and no image for a simple
                // button.
                if (node == _enabledImageBoundStorageNode)
                {
                    _enabledBitmap = node.value as ZZBitmap;
                }
                else if (node == _enabledFocusedImageBoundStorageNode)
                {
                    _enabledFocusedBitmap = node.value as ZZBitmap;
                }
                else if (node == _disabledImageBoundStorageNode)
                {
                    _disabledBitmap = node.value as ZZBitmap;
                }
                else if (node == _selectedEnabledImageBoundStorageNode)
                {
                    _selectedEnabledBitmap = node.value as ZZBitmap;
                }
                else if (node == _selectedEnabledFocusedImageBoundStorageNode)
                {
                    _selectedEnabledFocusedBitmap = node.value as ZZBitmap;
                }
                else if (node == _selectedDisabledImageBoundStorageNode)
                {
                    _selectedDisabledBitmap = node.value as ZZBitmap;
                }

                UpdateVisuals();

                _localEventsEnabled = true;
            }
        }
    }

}
