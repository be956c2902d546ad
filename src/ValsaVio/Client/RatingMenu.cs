/*
 * Builds and drives a vertical five-star rating menu with an "inappropriate" button beside it,
 * shown over a FullNode view. The constructor sizes everything from the star bitmap and the screen
 * resolution. Reset loads any rating saved in the client store. MoveFocus turns direction keys
 * into rating changes, keeping _rating and _inappSet in step with the bitmaps drawn. ButtonClicked
 * records a choice and starts a short timer that asks the FullNode to hide the menu, and
 * SendRating writes the current choice back to the store key that GetRating reads and creates a
 * feedback metric.
 */
namespace ValsaVio.Client
{
    using System.Windows.Forms;
    using ValsaVio.Client.WrappedTypes;

    /// <summary>
    /// Group whose children are the five star buttons, their border path and the inappropriate
    /// button, which holds its own canvas, icon, label and border.
    /// </summary>
    class RatingMenu : Group
    {
        private const int BORDER_SIZE = 1;
        private const int NUMBER_OF_STARS = 5;
        /// <summary>
        /// A zero-based star index, so the default highlights the third of five stars; GetRating
        /// also falls back to 2 on bad stored values.
        /// </summary>
        private const int INITIAL_RATING = 2;
        private const string FEEDBACK_RATING_KEY = "tile-rating";
        /// <summary>
        /// Stored in place of a number when the user flags the tile; GetRating and SendRating both
        /// test for it.
        /// </summary>
        private const string RATING_INAPPROPRIATE = "inapp";
        /// <summary>
        /// The full key is this root, the tile id, then FEEDBACK_RATING_KEY; GetRating builds it
        /// with two OpenKey steps and SendRating with one path.
        /// </summary>
        private const string FEEDBACK_ROOT = "system/metrics/feedback";

        // Bitmap images.
        private ZZBitmap _starSelectedFocus;
        private ZZBitmap _starSelectedRest;
        private ZZBitmap _starUnselectedFocus;
        private ZZBitmap _starUnselectedRest;
        private ZZBitmap _inappFocus;
        private ZZBitmap _inappRest;

        // The menu's parent.
        private FullNode _fullNode;

        // The child components of the rating menu.
        private RatingButton[] _ratingStar = new RatingButton[NUMBER_OF_STARS];
        private RatingButton _inappButton;
        private Text _inappText;
        private Image _inappImage;

        private Path _ratingBorder;
        private Path _inappBorder;
        private Canvas _inappCanvas;

        // Internal components of the rating menu.
        // The current rating selected by the user.
        private int _rating;

        // Whether the Inappropriate button is set.
        private bool _inappSet = false;

        // A timer between the moment of selecting a rating and the rating
        // menu closing. Delay necessary so that the user may view the change.
        private System.Windows.Forms.Timer _closingTimer;

        // Whether the rating menu can accept input.
        private bool _canAcceptInput = false;

        /// <summary>
        /// Being readonly, it can only be set in the constructor, which must happen before InitUI
        /// and UpdatePosition read it.
        /// </summary>
        private readonly int INAPP_WIDTH;

        // UI constants.
        private float _starHeight;
        private float _starWidth;
        private float _menuHeight;
        private float _menuWidth;

        internal RatingMenu(ZZBitmap starSelFocus, ZZBitmap starSelRest,
                            ZZBitmap starUnsFocus, ZZBitmap starUnsRest,
                            ZZBitmap inappFocus, ZZBitmap inappRest,
                            ValsaVioControl clientControl,
                            float baseMenuHeight, FullNode fullNode)
        {
            // Set the images.
            _starSelectedFocus = starSelFocus;
            _starSelectedRest = starSelRest;
            _starUnselectedFocus = starUnsFocus;
            _starUnselectedRest = starUnsRest;
            _inappFocus = inappFocus;
            _inappRest = inappRest;

            // Set the owner (FullNode).
            _fullNode = fullNode;

            _rating = INITIAL_RATING;

            if (clientControl.ScreenResolution == 
                    ValsaVioControl.ScreenResolutions.SR320x240)
                INAPP_WIDTH = 114;
            else
                INAPP_WIDTH = 106;
        
            // InitUI runs last because it reads the bitmaps and INAPP_WIDTH set above.
            InitUI(clientControl, baseMenuHeight);
        }

        internal bool CanAcceptInput
        {
            get { return _canAcceptInput; }
            set { _canAcceptInput = value; }
        }

        #region Initialization logic.

        // Initializes the rating menu UI.
        internal void InitUI(ValsaVioControl clientControl, float baseMenuHeight)
        {
            // Set the height and width constants.
            _starHeight = _starSelectedRest.Height;
            _starWidth = _starSelectedRest.Width;
            // Example: 20-pixel stars give a height of 5*20+2 = 102 and a width of the star width
            // plus 2, leaving a 1-pixel border on each side.
            _menuHeight = _starHeight * NUMBER_OF_STARS + 
                (2 * BORDER_SIZE);
            _menuWidth = _starWidth + (2 * BORDER_SIZE);

            // Position the menu properly.
            UpdatePosition(clientControl, baseMenuHeight);           

            // Set up the priority.
            FocusPriority = Constants.RATING_MENU_FOCUS_PRIORITY;

            // Create the buttons.
            for (int i = 0; i < NUMBER_OF_STARS; i++)
            {
                // Each star gets its index as id, and both bitmaps start as the unselected image;
                // FocusMenu and UnfocusMenu swap them later.
                _ratingStar[i] = new RatingButton(i,
                    ButtonType.ratingStar,
                    _starUnselectedRest, _starUnselectedRest,
                    this);
                // Index 0 is drawn at the bottom and index 4 at the top; with 20-pixel stars, star
                // 0 sits at y=81 and star 4 at y=1, so moving Up raises the rating.
                float vertPos = (NUMBER_OF_STARS - i - 1) * _starHeight + 
                    BORDER_SIZE;
                _ratingStar[i].SetOffset(BORDER_SIZE, vertPos);
                _ratingStar[i].FocusPriority = 
                    Constants.RATING_MENU_FOCUS_PRIORITY;

                // Add the stars to the menu
                AddChild(_ratingStar[i]);
            }

            _ratingBorder = new Path();
            // A closed rectangle traced one pixel inside the menu's width and height, so the
            // outline stays within its bounds.
            _ratingBorder.addPoint(new Point(0, 0));
            _ratingBorder.addPoint(new Point(_menuWidth - 1, 0));
            _ratingBorder.addPoint(new Point(_menuWidth - 1, _menuHeight - 1));
            _ratingBorder.addPoint(new Point(0, _menuHeight - 1));
            _ratingBorder.addPoint(new Point(0, 0));
            _ratingBorder.pen = new Pen(
                    Constants.RATING_MENU_INACTIVE_BORDER_COLOR);
            AddChild(_ratingBorder);

            // The button is 2 pixels larger than its content in each direction, sits just right of
            // the star column and lines up with its bottom edge.
            float inappHeight = _inappRest.Height + 2;
            float inappWidth = INAPP_WIDTH + 2;
            float vertPosTemp = _menuHeight - inappHeight;
            // Create the inappropriate button.
            _inappButton = new RatingButton(ButtonType.ratingInappropriate,
                inappWidth, inappHeight,
                this);
            _inappButton.SetOffset(_menuWidth, vertPosTemp);
            _inappButton.FocusPriority = Constants.RATING_MENU_FOCUS_PRIORITY;

            _inappCanvas = new Canvas((Tile)null, "inapprop_canvas", CanvasType._internal);
            _inappCanvas.setBounds(0, 0, inappWidth, inappHeight);
            _inappCanvas.background = new Brush(
                Constants.RATING_MENU_BACKGROUND_COLOR);
            _inappButton.AddChild(_inappCanvas);

            _inappImage = new Image(_inappRest);
            _inappImage.SetOffset(BORDER_SIZE + 2, BORDER_SIZE);
            _inappImage.FocusPriority = Constants.RATING_MENU_FOCUS_PRIORITY;
            _inappButton.AddChild(_inappImage);

            _inappText = new Text("inappropriate");
            _inappText.SetOffset(_inappRest.Width + 3, 3);
            _inappText.textColor = new Color(Constants.RATING_MENU_INACTIVE_TEXT_COLOR);
            _inappButton.AddChild(_inappText);

            _inappBorder = new Path();
            _inappBorder.addPoint(new Point(0, 0));
            _inappBorder.addPoint(new Point(inappWidth - 1, 0));
            _inappBorder.addPoint(new Point(inappWidth - 1, inappHeight - 1));
            _inappBorder.addPoint(new Point(0, inappHeight - 1));
            _inappBorder.addPoint(new Point(0, 0));
            _inappBorder.pen = new Pen(
                    Constants.RATING_MENU_INACTIVE_BORDER_COLOR);
            _inappButton.AddChild(_inappBorder);

            // Add the  inap button to the menu.
            AddChild(_inappButton);
        }
        #endregion

        #region Update logic.

        internal void UpdatePosition(ValsaVioControl clientControl,
            float baseMenuHeight)
        {          
            // The bounds cover the star column plus the inappropriate button, but the horizontal
            // offset centres only the star column on the control; vertically the menu sits
            // baseMenuHeight above the control's bottom edge.
            setBounds(0, 0,
                _menuWidth + INAPP_WIDTH + (2 * BORDER_SIZE),
                _menuHeight);

            SetOffset((clientControl.Width - _menuWidth) / 2, 
                clientControl.Height - _menuHeight - baseMenuHeight);
        }

        // Resets the rating menu.
        internal void Reset()
        {
            // Defaults are set first, so if GetRating returns early because nothing is stored, the
            // menu stays at star 2 with the flag cleared.
            _rating = INITIAL_RATING;
            _inappSet = false;
            _inappImage.ZZBitmap = _inappRest;
            this.GetRating();
            // A stored "inapp" value puts focus on the inappropriate button; otherwise focus goes
            // to the star at the loaded rating.
            if (_inappSet)
            {
                _fullNode.Focus = _inappButton;
                this.UnfocusMenu();
                this.FocusInapp();
            }
            else
            {
                _fullNode.Focus = _ratingStar[_rating];
                this.FocusMenu();
                this.UnfocusInapp();
            }
        }

        // Returns true if this is still within this FullNode, false
        // if the tile should zoom out and exit the FullNode.
        internal bool MoveFocus(FullNode.FocusDir dir, Drawable prevFocus)
        {

            // The return value.
            bool retVal = true;

            // Ignore input while the menu is closing.
            if ((_closingTimer != null) && (_closingTimer.Enabled == true))
            {
                // While the close timer runs, the menu swallows input and reports that focus stays
                // here.
                return retVal;
            }

            if (dir == FullNode.FocusDir.Up)
            {
                // With the flag set, Up coming from any RatingButton (the inappropriate button is
                // one too) clears the flag and returns to the stars; from any other drawable it
                // just focuses the inappropriate button.
                if (_inappSet)
                {
                    if (prevFocus is RatingButton)
                    {
                        _inappSet = false;
                        _fullNode.Focus = _ratingStar[_rating];
                        FocusMenu();
                        UnfocusInapp();
                    }
                    else
                    {
                        FocusInapp();
                        _fullNode.Focus = _inappButton;
                    }
               }
                else
                {
                    // At the top star (index 4), Up does nothing and still returns true.
                    if (_rating < (NUMBER_OF_STARS - 1))
                    {
                        // Only a move from a button already in the menu raises the rating; focus
                        // arriving from elsewhere lands on the current star unchanged.
                        if (prevFocus is RatingButton)
                        {
                            _rating++;
                        }
                        _inappSet = false;
                        _fullNode.Focus = _ratingStar[_rating];
                        FocusMenu();
                    }
                 }
            }

            else if (dir == FullNode.FocusDir.Down)
            {
                 // Down lowers the rating one star at a time. From star 0, or while flagged, focus
                 // is parked on star 0, both parts are drawn unfocused, and false tells the
                 // FullNode to leave; _rating itself is not changed in that case.
                 if ((_rating > 0) && (!_inappSet))
                {
                    _rating--;
                    _fullNode.Focus = _ratingStar[_rating];
                    FocusMenu();
                }
                else
                {
                    _fullNode.Focus = _ratingStar[0];
                    this.UnfocusMenu();
                    this.UnfocusInapp();
                    retVal = false;
                }
            }

            else if (dir == FullNode.FocusDir.Right)
            {
                // Right always sets the inappropriate flag as well as focusing the button, so
                // merely moving there counts as choosing it.
                _fullNode.Focus = _inappButton;
               _inappSet = true;
                this.UnfocusMenu();
                this.FocusInapp();
            }
            else if (dir == FullNode.FocusDir.Left)
            {
                // Left clears the flag and returns to the current star. Directions other than
                // these four leave everything as is and return true.
                _inappSet = false;
                _fullNode.Focus = _ratingStar[_rating];
                this.FocusMenu();
                this.UnfocusInapp();
            }

            return retVal;
        }
        #endregion

        #region Rating menu logic.

        private void GetRating()
        {
            IStorageProvider store =
                ClientStore._Root.OpenKey(
                    FEEDBACK_ROOT + "/" + _fullNode.Tile.id);
            
            // A missing value leaves whatever Reset set before the call.
            string ratingText = store.OpenKey(FEEDBACK_RATING_KEY).Value as string;
            
            if (ratingText == null) return;
            
            if (ratingText == RATING_INAPPROPRIATE)
            {
                _inappSet = true;
                _inappImage.ZZBitmap = _inappFocus;
                _rating = 0; // rating is irrelevant
            }
            else
            {
                // Text that is not an integer, including numbers too large for an int, lands in
                // the catch; parsed values still go through the range check below.
                try
                {
                    _rating = int.Parse(ratingText);
                }
                catch
                {
                    ClientUtil.LogError(_fullNode.Tile,
                                        "get tile rating from store, invalid value: " + ratingText);
                    _rating = 2;
                }

                // error check
                if (_rating < 0 || _rating > 4)
                {
                    // Values outside the star indexes 0..4, for example a stored "7", are logged
                    // and replaced with the default 2.
                    ClientUtil.LogError(_fullNode.Tile,
                        "get tile rating from store, invalid value: " + _rating.ToString());
                    _rating = 2;
                }
            }
        }

        internal void SendRating()
        {
            // The flag overrides the star, so a flagged tile stores "inapp" whatever _rating
            // holds.
            string customerRating = _rating.ToString();
            if (_inappSet) customerRating = RATING_INAPPROPRIATE;

            ValsaVio.Diagnostics.LOG.INFO("Rating " + this._fullNode.Tile.id + " (" + customerRating + ")");

            // set store
            IStorageProvider store =
                ClientStore._Root.OpenKey(FEEDBACK_ROOT + "/" 
                    + this._fullNode.Tile.id + "/" + FEEDBACK_RATING_KEY);
            ValsaVio.Diagnostics.CONSTRAINT.REQUIRE(store != null,
                "Unable to open feedback rating for " + _fullNode.Tile.id);
            // This is the same key GetRating reads, so the next Reset for this tile restores this
            // choice.
            store.Value = customerRating;

            // update stats
            int rating_id = _rating + 1;
            // The metric uses a one-based value, 1 to 5 for stars 0 to 4, and -1 for the flag; for
            // example, star index 3 sends 4.
            if (_inappSet) rating_id = -1;
            Tile tile = this.tile;
            // The metric object is only created when this.tile is non-null, while the store write
            // above uses _fullNode.Tile.
            if (tile != null)
            {
                new ValsaVio.Measurement.Metrics.TileFeedback(tile.id,
                                                            tile.Instance,
                                                            rating_id);
            }
        }

        #endregion

        #region Rating menu rendering functions.
        // Focus the rating menu.
        private void FocusMenu()
        {
            // Example with _rating 2: stars 0 and 1 show selected-rest, star 2 shows
            // selected-focus, and stars 3 and 4 show unselected-rest.
            for (int i = 0; i < NUMBER_OF_STARS; i++)
            {
                if (i < _rating)
                    this._ratingStar[i].EnabledBitmap = this._starSelectedRest;
                else if (i == _rating)
                    this._ratingStar[i].EnabledBitmap = this._starSelectedFocus;
                else
                    this._ratingStar[i].EnabledBitmap = this._starUnselectedRest;
                // The focused bitmap is copied from the enabled one, so a star looks the same
                // whether or not it holds input focus; only the choice above marks the current
                // star.
                this._ratingStar[i].EnabledFocusedBitmap = this._ratingStar[i].EnabledBitmap;
            }

            _ratingBorder.pen = new Pen(Constants.RATING_MENU_ACTIVE_BORDER_COLOR);
            _ratingBorder.InvalidatePaint();
        }
        
        // Unfocus the rating menu.
        private void UnfocusMenu()
        {
            for (int i = 0; i < NUMBER_OF_STARS; i++)
            {
                // Unfocused, every star up to and including the rating shows selected-rest, so
                // _rating 2 fills three stars; with the flag set, all five show unselected.
                if (i <= _rating && !_inappSet)
                   this._ratingStar[i].EnabledBitmap = this._starSelectedRest;
                else
                    this._ratingStar[i].EnabledBitmap = this._starUnselectedRest;
                this._ratingStar[i].EnabledFocusedBitmap = this._ratingStar[i].EnabledBitmap;
            }

            _ratingBorder.pen = new Pen(Constants.RATING_MENU_INACTIVE_BORDER_COLOR);
            _ratingBorder.InvalidatePaint();
        }

        private void FocusInapp()
        {
            _inappImage.ZZBitmap = _inappFocus;
            // The border pen here is given as literal RGB values, unlike the Constants colours
            // used for the star border.
            _inappBorder.pen = new Pen(150, 201, 51);
            _inappText.textColor = new Color(Constants.RATING_MENU_ACTIVE_TEXT_COLOR);
            _inappBorder.InvalidatePaint();
        }

        private void UnfocusInapp()
        {
            // A set flag keeps the focused icon even after the button loses focus, so the choice
            // stays visible.
            if (!_inappSet) _inappImage.ZZBitmap = _inappRest;
            _inappBorder.pen = new Pen(102, 102, 102);
            _inappText.textColor = new Color(Constants.RATING_MENU_INACTIVE_TEXT_COLOR);
            _inappBorder.InvalidatePaint();
        }

        // Called when the user clicks a button on the tile.
        internal void ButtonClicked(int id)
        {
            // -1 identifies the inappropriate button; any other id is taken as a star index and
            // stored directly as the rating.
            if (id == -1) /* inappropriate */
            {
                if (_inappSet == false)
                {
                    _inappSet = true;
                    FocusInapp();
                    UnfocusMenu();
                }
            }
            else
            {
                _rating = id;
                FocusMenu();
                if (_inappSet == true)
                {
                    _inappSet = false;
                    UnfocusInapp();
                }
            }

            // The timer is created once and its handler attached once, so repeated clicks only
            // restart it and never add handlers.
            if (_closingTimer == null)
            {
                _closingTimer = new System.Windows.Forms.Timer();
                _closingTimer.Interval = 200;
                _closingTimer.Tick += new System.EventHandler(timer_Tick);
            }

            // While the timer is enabled, MoveFocus ignores direction input; after 200 ms,
            // timer_Tick closes the menu.
            _closingTimer.Enabled = true;
        }

        private void timer_Tick(object sender, System.EventArgs e)
        {
            // Disabling the timer first makes it fire only once per click.
            _closingTimer.Enabled = false;
            _fullNode.HideRatingMenu();
        }

        #endregion
    }
}
