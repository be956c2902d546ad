/*
 * Holds the client's shared settings as one static class: store folder and image key names,
 * per-screen-configuration folder names, durations, layout sizes, task names and dispatch
 * priorities, plus colors and text bounds that a static constructor fills in once. Nothing here
 * calls other code; it only exposes values. Const members, including expressions built from other
 * consts such as the banner image paths, are fixed at build time. The color, pen and bounds fields
 * are ordinary static fields whose starting values come from the static constructor.
 */
using System;
using System.Drawing;

namespace ValsaVio.Client
{
    /// <summary>
    /// Every const member is a compile-time value, so C# copies it into each referencing assembly
    /// at build time; after changing one, any separately built code that reads it must be rebuilt
    /// to see the new value.
    /// </summary>
    public class Constants
    {
        #region CONFIG constants

        /// <summary>
        /// Each of these three strings reappears after a hyphen in five folder families below
        /// (ui/config, UI/Common, UI/ZoomSpace, UI/Zone, UI/Full). Those folder names are separate
        /// literals, not built from these constants, so adding a screen configuration means a new
        /// CONFIG string plus a matching entry in every family; for example, 240x320 pairs with
        /// ui/config-240x320 and UI/Full-240x320.
        /// </summary>
        public const string CONFIG_240x240 = "240x240";
        public const string CONFIG_240x320 = "240x320";
        public const string CONFIG_320x240 = "320x240";
        public const int MIN_REQ_MEM = 10000000;

        #endregion

        #region store paths

        //
        // shared

        public const int TEXTBOX_BORDER_PADDING = 6;
        public const int TEXTBOX_CONTROL_PADDING = 2;

        public const string STORE_TILES = "Tiles";

        /// <summary>
        /// STORE_ZZID, STORE_ANONYMOUS_USER and the downloaded-chrome keys further down all sit
        /// under this /user root. Each one spells out its full path as its own literal, so moving
        /// the root means editing every one of them.
        /// </summary>
        public const string STORE_USER_ROOT = "/user";
        public const string STORE_ZZID = "/user/zzid";

        public const string STORE_ANONYMOUS_USER = "/user/anonymous";

        /// <summary>
        /// The three per-configuration folders below are this base name plus a hyphen and a CONFIG
        /// string. Like UI/Common, and unlike the /user keys above, it has no leading slash.
        /// </summary>
        public const string STORE_UI_CONFIG = "ui/config";

        public const string STORE_MAX_NUM_TILES = "MaxNumTiles";
        public const string STORE_MIN_IMAGE_CACHE_SIZE = "MinImageCacheSize";
        public const string STORE_MAX_IMAGE_CACHE_SIZE = "MaxImageCacheSize";

        public const string STORE_SEARCH_ENGINE_NAME = "SearchEngineName";
        public const string STORE_SEARCH_ENGINE_URL = "SearchEngineURL";

        public const string STORE_UI_CONFIG_240x240 = "ui/config-240x240";
        public const string STORE_UI_CONFIG_240x320 = "ui/config-240x320";
        public const string STORE_UI_CONFIG_320x240 = "ui/config-320x240";

        public const string STORE_SCREEN_WIDTH = "ScreenWidth";
        public const string STORE_SCREEN_HEIGHT = "ScreenHeight";

        /// <summary>
        /// Thumb, quarter and full tile sizes each come as a separate width key and height key. The
        /// full tile also has split and sponsor heights, which have no matching width keys.
        /// </summary>
        public const string STORE_THUMB_TILE_WIDTH = "ThumbTileWidth";
        public const string STORE_THUMB_TILE_HEIGHT = "ThumbTileHeight";

        public const string STORE_QUARTER_TILE_WIDTH = "QuarterTileWidth";
        public const string STORE_QUARTER_TILE_HEIGHT = "QuarterTileHeight";

        public const string STORE_FULL_TILE_WIDTH = "FullTileWidth";
        public const string STORE_FULL_TILE_HEIGHT = "FullTileHeight";
        public const string STORE_FULL_TILE_SPLIT_HEIGHT = "FullTileSplitHeight";
        public const string STORE_FULL_TILE_SPONSOR_HEIGHT = "FullTileSponsorHeight";


        public const string STORE_OFFER1 = "Offer1";
        public const string STORE_OFFER2 = "Offer2";

        //
        // specific to device (independent of config)

        public const string STORE_UI_COMMON = "UI/Common";

        public const string STORE_TOOLTIP1 = "ToolTip1";
        public const string STORE_TOOLTIP2 = "ToolTip2";
        public const string STORE_TOOLTIP3 = "ToolTip3";


        // Scrollbar
        public const string STORE_SCROLLBAR_UP = "Scrollbar-Up";
        public const string STORE_SCROLLBAR_DOWN = "Scrollbar-Down";

        // CheckBox
        public const string STORE_CHECKBOX = "CheckBox";
        /// <summary>
        /// Checkbox image names add state words after the base name: Checked comes first, then
        /// Focused or Disabled. That gives six keys, and there is no Focused-and-Disabled
        /// combination.
        /// </summary>
        public const string STORE_CHECKBOX_FOCUSED = "CheckBox-Focused";
        public const string STORE_CHECKBOX_CHECKED = "CheckBox-Checked";
        public const string STORE_CHECKBOX_CHECKED_FOCUSED = "CheckBox-Checked-Focused";
        public const string STORE_CHECKBOX_DISABLED = "CheckBox-Disabled";
        public const string STORE_CHECKBOX_CHECKED_DISABLED = "CheckBox-Checked-Disabled";

        /// <summary>
        /// Radio buttons use the same six suffixes as the checkbox keys, so a state-to-suffix
        /// mapping written for one fits the other with only the base name changed.
        /// </summary>
        public const string STORE_RADIOBUTTON = "RadioButton";
        public const string STORE_RADIOBUTTON_FOCUSED = "RadioButton-Focused";
        public const string STORE_RADIOBUTTON_CHECKED = "RadioButton-Checked";
        public const string STORE_RADIOBUTTON_CHECKED_FOCUSED = "RadioButton-Checked-Focused";
        public const string STORE_RADIOBUTTON_DISABLED = "RadioButton-Disabled";
        public const string STORE_RADIOBUTTON_CHECKED_DISABLED = "RadioButton-Checked-Disabled";

        // CommandButton
        public const string STORE_COMMANDBUTTON = "Command";
        /// <summary>
        /// Command, empty and dropdown buttons have three states each (plain, Focused, Disabled)
        /// and no checked form. The command base name is just Command, not CommandButton.
        /// </summary>
        public const string STORE_COMMANDBUTTON_FOCUSED = "Command-Focused";
        public const string STORE_COMMANDBUTTON_DISABLED = "Command-Disabled";

        // EmptyButton
        public const string STORE_EMPTYBUTTON = "EmptyButton";
        public const string STORE_EMPTYBUTTON_FOCUSED = "EmptyButton-Focused";
        public const string STORE_EMPTYBUTTON_DISABLED = "EmptyButton-Disabled";

        // ListBox
        public const string STORE_LISTBOX_DROPDOWN = "Dropdown";
        public const string STORE_LISTBOX_DROPDOWN_FOCUSED = "Dropdown-Focused";
        public const string STORE_LISTBOX_DROPDOWN_DISABLED = "Dropdown-Disabled";



        // Tile download
        public const string STORE_TILE_LOADING = "Tile-Loading";

        // Net Indicator
        public const string STORE_NETWORK_WAITING = "Network-Waiting";

        /// <summary>
        /// These are the per-configuration counterparts of STORE_UI_COMMON: UI/Common plus -240x240
        /// gives the first one. Each is still a separate literal, so renaming the common folder
        /// does not carry over to these.
        /// </summary>
        public const string STORE_UI_COMMON_240x240 = "UI/Common-240x240";
        public const string STORE_UI_COMMON_240x320 = "UI/Common-240x320";
        public const string STORE_UI_COMMON_320x240 = "UI/Common-320x240";


        // UI paths

        public const string STORE_ZERO_MENU = "Zero-Menu";
        /// <summary>
        /// Zero-menu images pair a plain key with a Focused key, and the close entry follows the
        /// same pattern.
        /// </summary>
        public const string STORE_ZERO_MENU_FOCUSED = "Zero-Menu-Focused";

        public const string STORE_ZERO_MENU_INBOX = "Zero-Menu-Inbox";
        public const string STORE_ZERO_MENU_INBOX_FOCUSED = "Zero-Menu-Focused";

        public const string STORE_ZERO_MENU_CLOSE = "Zero-Menu-Close";
        public const string STORE_ZERO_MENU_CLOSE_FOCUSED = "Zero-Menu-Close-Focused";

        public const string STORE_BOTTOM_LEFT = "Bottom-Left-Corner";
        public const string STORE_BOTTOM_RIGHT = "Bottom-Right-Corner";
        public const string STORE_TOP_LEFT = "Top-Left-Corner";
        public const string STORE_TOP_RIGHT = "Top-Right-Corner";

        public const string STORE_ZEROMENU_TAB_CENTER = "Zero-Menu-Tab-Center";
        public const string STORE_ZEROMENU_WHITE_TEXT = "Zero-Menu-Tab-White_Text";
        public const string STORE_ZEROMENU_BLACK_TEXT = "Zero-Menu-Tab-Black_Text";

        public const string STORE_ZEROMENU_GET_FOCUSED = "zero-menu-get-focused";
        public const string STORE_ZEROMENU_GET_REST = "zero-menu-get-rest";

        public const string STORE_ZEROMENU_DELETE_FOCUSED = "zero-menu-delete-focused";
        public const string STORE_ZEROMENU_DELETE_REST = "zero-menu-delete-rest";

        public const string STORE_ZEROMENU_EMPTY_LIST_BORDER = "zero-menu-empty-list-background";

        /// <summary>
        /// From here, most dialog buttons have a Button-Rest and Button-Focused pair per action.
        /// Update alone adds a Disabled image.
        /// </summary>
        public const string STORE_ACCEPT_FOCUSED = "Accept-Button-Focused";
        public const string STORE_ACCEPT_REST = "Accept-Button-Rest";

        public const string STORE_DECLINE_FOCUSED = "Decline-Button-Focused";
        public const string STORE_DECLINE_REST = "Decline-Button-Rest";

        public const string STORE_OK_FOCUSED = "Ok-Button-Focused";
        public const string STORE_OK_REST = "Ok-Button-Rest";

        public const string STORE_RETRY_FOCUSED = "Retry-Button-Focused";
        public const string STORE_RETRY_REST = "Retry-Button-Rest";

        public const string STORE_CANCEL_FOCUSED = "Cancel-Button-Focused";
        public const string STORE_CANCEL_REST = "Cancel-Button-Rest";

        /// <summary>
        /// This grid key drops the Button word, so it is a different key from STORE_CANCEL_REST's
        /// Cancel-Button-Rest.
        /// </summary>
        public const string STORE_GRID_CANCEL_REST = "Cancel-Rest";

        public const string STORE_YES_FOCUSED = "Yes-Button-Focused";
        public const string STORE_YES_REST = "Yes-Button-Rest";

        public const string STORE_NO_FOCUSED = "No-Button-Focused";
        public const string STORE_NO_REST = "No-Button-Rest";

        public const string STORE_EXIT_FOCUSED = "Exit-Button-Focused";
        public const string STORE_EXIT_REST = "Exit-Button-Rest";

        public const string STORE_UPDATE_FOCUSED = "Update-Button-Focused";
        public const string STORE_UPDATE_REST = "Update-Button-Rest";
        public const string STORE_UPDATE_DISABLED = "Update-Button-Disabled";

        public const string STORE_INSTALL_FOCUSED = "Install-Button-Focused";
        public const string STORE_INSTALL_REST = "Install-Button-Rest";

        public const string STORE_CLOSE_FOCUSED = "Close-Button-Focused";
        public const string STORE_CLOSE_REST = "Close-Button-Rest";

        public const string STORE_CREATE_ACCOUNT_FOCUSED = "Create-Account-Button-Focused";
        public const string STORE_CREATE_ACCOUNT_REST = "Create-Account-Button-Rest";

        public const string STORE_LOGIN_FOCUSED = "Login-Button-Focused";
        public const string STORE_LOGIN_REST = "Login-Button-Rest";


        //path to progress bar imgs
        public const string STORE_PROGRESS_BACKGROUND = "Progress-Background";
        /// <summary>
        /// The progress bar uses four images (background, fill, mask and end), none with a focused
        /// or disabled variant.
        /// </summary>
        public const string STORE_PROGRESS_FILL = "Progress-Fill";
        public const string STORE_PROGRESS_MASK = "Progress-Mask";
        public const string STORE_PROGRESS_END = "Progress-End";

        /// <summary>
        /// These keys are lower case and end in focus, while the send keys below end in focused and
        /// the tree keys use collapsed and expanded. A key built by appending one shared suffix
        /// would miss some of them, so use each literal exactly as written.
        /// </summary>
        public const string STORE_GO_BUTTON_REST = "go-button-rest";
        public const string STORE_GO_BUTTON_FOCUS = "go-button-focus";

        public const string STORE_LAUNCH_GALLERY_BUTTON_REST = "launch-gallery-button-rest";
        public const string STORE_LAUNCH_GALLERY_BUTTON_FOCUSED = "launch-gallery-button-focus";

        public const string STORE_CLEAR_BUTTON_REST = "clear-button-rest";
        public const string STORE_CLEAR_BUTTON_FOCUS = "clear-button-focus";

        public const string STORE_TREE_BUTTON_COLLAPSED = "tree-node-button-collapsed";
        public const string STORE_TREE_BUTTON_EXPANDED = "tree-node-button-expanded";

        public const string STORE_SEND_BUTTON_FOCUSED = "send-button-focused";
        public const string STORE_SEND_BUTTON_REST = "send-button-rest";

        public const string STORE_LINE_JOINT = "line-joint";

        public const string STORE_YOU_HAVE_IT = "you-have-it";

        public const string STORE_PLACE_TILE = "place-tile";

        public const string STORE_LOGO = "logo";

        /// <summary>
        /// These are the ZoomSpace folders for the three screen configurations, named with the same
        /// hyphen-and-CONFIG pattern as the other families.
        /// </summary>
        public const string STORE_UI_ZOOMSPACE_240x240 = "UI/ZoomSpace-240x240";
        public const string STORE_UI_ZOOMSPACE_240x320 = "UI/ZoomSpace-240x320";
        public const string STORE_UI_ZOOMSPACE_320x240 = "UI/ZoomSpace-320x240";

        public const string STORE_ZOOMSPACE = "ZS-Control";
        public const string STORE_ZOOMSPACE_FOCUSED = "ZS-Control-Focused";

        /// <summary>
        /// Six zoomspace spacing keys in three pairs (center gap, gap and offset), each stored
        /// under a ZS- prefixed name.
        /// </summary>
        public const string STORE_ZOOOMSPACE_CENTER_HGAP = "ZS-CenterHGap";
        public const string STORE_ZOOOMSPACE_CENTER_VGAP = "ZS-CenterVGap";

        public const string STORE_ZOOMSPACE_HGAP = "ZS-HGap";
        public const string STORE_ZOOMSPACE_VGAP = "ZS-VGap";

        public const string STORE_ZOOMSPACE_HOFFSET = "ZS-HOffset";
        public const string STORE_ZOOMSPACE_VOFFSET = "ZS-VOffset";

        public const string STORE_UI_ZONE_240x240 = "UI/Zone-240x240";
        public const string STORE_UI_ZONE_240x320 = "UI/Zone-240x320";
        public const string STORE_UI_ZONE_320x240 = "UI/Zone-320x240";

        /// <summary>
        /// Nine zone keys, Zone-1 to Zone-9, each in plain, Focused and Disabled forms, for 27
        /// names in all. ZONE_HGAP and ZONE_VGAP after them name the spacing values.
        /// </summary>
        public const string STORE_ZONE_1 = "Zone-1";
        public const string STORE_ZONE_1_FOCUSED = "Zone-1-Focused";
        public const string STORE_ZONE_1_DISABLED = "Zone-1-Disabled";

        public const string STORE_ZONE_2 = "Zone-2";
        public const string STORE_ZONE_2_FOCUSED = "Zone-2-Focused";
        public const string STORE_ZONE_2_DISABLED = "Zone-2-Disabled";

        public const string STORE_ZONE_3 = "Zone-3";
        public const string STORE_ZONE_3_FOCUSED = "Zone-3-Focused";
        public const string STORE_ZONE_3_DISABLED = "Zone-3-Disabled";

        public const string STORE_ZONE_4 = "Zone-4";
        public const string STORE_ZONE_4_FOCUSED = "Zone-4-Focused";
        public const string STORE_ZONE_4_DISABLED = "Zone-4-Disabled";

        public const string STORE_ZONE_5 = "Zone-5";
        public const string STORE_ZONE_5_FOCUSED = "Zone-5-Focused";
        public const string STORE_ZONE_5_DISABLED = "Zone-5-Disabled";

        public const string STORE_ZONE_6 = "Zone-6";
        public const string STORE_ZONE_6_FOCUSED = "Zone-6-Focused";
        public const string STORE_ZONE_6_DISABLED = "Zone-6-Disabled";

        public const string STORE_ZONE_7 = "Zone-7";
        public const string STORE_ZONE_7_FOCUSED = "Zone-7-Focused";
        public const string STORE_ZONE_7_DISABLED = "Zone-7-Disabled";

        public const string STORE_ZONE_8 = "Zone-8";
        public const string STORE_ZONE_8_FOCUSED = "Zone-8-Focused";
        public const string STORE_ZONE_8_DISABLED = "Zone-8-Disabled";

        public const string STORE_ZONE_9 = "Zone-9";
        public const string STORE_ZONE_9_FOCUSED = "Zone-9-Focused";
        public const string STORE_ZONE_9_DISABLED = "Zone-9-Disabled";

        public const string STORE_ZONE_HGAP = "Zone-HGap";
        public const string STORE_ZONE_VGAP = "Zone-VGap";

        public const string STORE_UI_FULL_240x240 = "UI/Full-240x240";
        public const string STORE_UI_FULL_240x320 = "UI/Full-240x320";
        public const string STORE_UI_FULL_320x240 = "UI/Full-320x240";

        /// <summary>
        /// The Full set has keys 4, Z, X and 6 to 9, each with plain, Focused and Disabled forms.
        /// There is no Full-1, Full-2, Full-3 or Full-5 key.
        /// </summary>
        public const string STORE_FULL_4 = "Full-4";
        public const string STORE_FULL_4_FOCUSED = "Full-4-Focused";
        public const string STORE_FULL_4_DISABLED = "Full-4-Disabled";

        public const string STORE_FULL_Z = "Full-Z";
        public const string STORE_FULL_Z_FOCUSED = "Full-Z-Focused";
        public const string STORE_FULL_Z_DISABLED = "Full-Z-Disabled";

        public const string STORE_FULL_X = "Full-X";
        public const string STORE_FULL_X_FOCUSED = "Full-X-Focused";
        public const string STORE_FULL_X_DISABLED = "Full-X-Disabled";

        public const string STORE_FULL_6 = "Full-6";
        public const string STORE_FULL_6_FOCUSED = "Full-6-Focused";
        public const string STORE_FULL_6_DISABLED = "Full-6-Disabled";

        public const string STORE_FULL_7 = "Full-7";
        public const string STORE_FULL_7_FOCUSED = "Full-7-Focused";
        public const string STORE_FULL_7_DISABLED = "Full-7-Disabled";

        public const string STORE_FULL_8 = "Full-8";
        public const string STORE_FULL_8_FOCUSED = "Full-8-Focused";
        public const string STORE_FULL_8_DISABLED = "Full-8-Disabled";

        public const string STORE_FULL_9 = "Full-9";
        public const string STORE_FULL_9_FOCUSED = "Full-9-Focused";
        public const string STORE_FULL_9_DISABLED = "Full-9-Disabled";

        /// <summary>
        /// Rating stars vary on two axes, selected or unselected and focused or rest, which gives
        /// four keys.
        /// </summary>
        public const string STORE_FULL_RATING_STAR_SELECTED_FOCUSED = "Rating-Star-Selected-Focused";
        public const string STORE_FULL_RATING_STAR_SELECTED_REST = "Rating-Star-Selected-Rest";
        public const string STORE_FULL_RATING_STAR_UNSELECTED_FOCUSED = "Rating-Star-Unselected-Focused";
        public const string STORE_FULL_RATING_STAR_UNSELECTED_REST = "Rating-Star-Unselected-Rest";

        public const string STORE_FULL_INAPPROPRIATE_FOCUSED = "Inappropriateicon-Focused";
        public const string STORE_FULL_INAPPROPRIATE_REST = "Inappropriateicon-Rest";

        /// <summary>
        /// The left and right detail keys have Disabled forms; Detail-X has only plain and Focused.
        /// </summary>
        public const string STORE_DETAIL_LEFT = "Detail-Left";
        public const string STORE_DETAIL_LEFT_FOCUSED = "Detail-Left-Focused";
        public const string STORE_DETAIL_LEFT_DISABLED = "Detail-Left-Disabled";

        public const string STORE_DETAIL_RIGHT = "Detail-Right";
        public const string STORE_DETAIL_RIGHT_FOCUSED = "Detail-Right-Focused";
        public const string STORE_DETAIL_RIGHT_DISABLED = "Detail-Right-Disabled";

        public const string STORE_DETAIL_X = "Detail-X";
        public const string STORE_DETAIL_X_FOCUSED = "Detail-X-Focused";

        // Broken tile thumbnail image
        public const string STORE_BROKEN_TILE_THUMBNAIL = "tiles/_BrokenTile/thumbtileimage";


        // Downloaded UI customization
        public const string STORE_DOWNLOADED_CHROME_ROOT = "/user/chrome";

        /// <summary>
        /// Each banner is split across two trees: the URL key sits under /user/chrome, while the
        /// image key is STORE_UI_COMMON plus a suffix. C# joins that const concatenation at compile
        /// time, so the left image key is UI/Common/zoneview-left-banner and follows any change to
        /// STORE_UI_COMMON on rebuild.
        /// </summary>
        public const string STORE_DOWNLOADED_CHROME_ZONEVIEW_LEFT_BANNER_URL = "/user/chrome/zoneview/leftbanner/url";
        public const string STORE_DOWNLOADED_CHROME_ZONEVIEW_LEFT_BANNER_IMAGE = STORE_UI_COMMON + "/zoneview-left-banner";

        public const string STORE_DOWNLOADED_CHROME_ZONEVIEW_RIGHT_BANNER_URL = "/user/chrome/zoneview/rightbanner/url";
        public const string STORE_DOWNLOADED_CHROME_ZONEVIEW_RIGHT_BANNER_IMAGE = STORE_UI_COMMON + "/zoneview-right-banner";

 #region constants for OOBE

        // EULA
        public const string EULA_KEY_BASE = "/service-agreement/";

        /// <summary>
        /// EULA_KEY_BASE ends in a slash and these keys start without one, so joining base and key
        /// directly gives a single separator. For example, base plus EULA_KEY1 is
        /// /service-agreement/eula1.
        /// </summary>
        public const string EULA_KEY1 = "eula1";
        public const string EULA_KEY2 = "eula2";
        public const string EULA_KEY3 = "eula3";
        public const string EULA_KEY4 = "eula4";
        public const string EULA_KEY5 = "eula5";
        public const string EULA_KEY6 = "eula6";

        // First-time users.
        public const string FIRST_TIME_PROGRESS_KEY_BASE = "/first-time-progress/";

        // Always notify on second or subsequent boot.
        public const string SUBSEQUENT_PROGRESS_KEY_BASE = "/subsequent-progress/";

        /// <summary>
        /// These two names fit under either progress base. For example, /first-time-progress/ plus
        /// rotate-interval gives /first-time-progress/rotate-interval, and the subsequent base
        /// gives /subsequent-progress/message.
        /// </summary>
        public const string PROGRESS_ROTATE_INTERVAL_KEY = "rotate-interval";
        public const string PROGRESS_MESSAGE_KEY = "message";
 #endregion

        // Options
        public const string OPTIONS_KEY_BASE = "/options/";

        /// <summary>
        /// Option keys follow the same base-plus-key pattern: /options/ plus update/update1 gives
        /// /options/update/update1. Unlike the EULA keys, these add their own inner folder.
        /// </summary>
        public const string OPTIONS_UPDATE_KEY1 = "update/update1";

        /// <summary>
        /// The exit group holds an enabled flag key and two numbered keys, all under the exit/
        /// folder.
        /// </summary>
        public const string OPTIONS_EXIT_ENABLED = "exit/enabled";
        public const string OPTIONS_EXIT_KEY1 = "exit/exit1";
        public const string OPTIONS_EXIT_KEY2 = "exit/exit2";
        #endregion


        #region timing

        /// <summary>
        /// These are durations for animations and periodic work; no unit is attached in this file.
        /// Zoom, pan and gallery-menu all use 350, but as separate constants, so changing one
        /// leaves the others alone.
        /// </summary>
        public const int SPLASH_ANIMATION_TIME = 1000;
        public const int SPLASH2_ANIMATION_TIME = 600;
        public const int SPLASH3_ANIMATION_TIME = 1000;
        public const int ZOOM_ANIMATION_TIME = 350;
        public const int PAN_ANIMATION_TIME = 350;
        public const int BOUNCE_ANIMATION_TIME = 150;
        public const int ZERO_MENU_ANIMATION_TIME = 600;
        public const int GALLERY_MENU_ANIMATION_TIME = 350;

        /// <summary>
        /// UPDATE_TIME (1000) is exactly twice FLASH_TIME (500).
        /// </summary>
        public const int UPDATE_TIME = 1000;
        public const int FLASH_TIME = 500;

        /// <summary>
        /// The zoomspace resolution (60000) is the largest of the three timer values and the full
        /// layer's (33) the smallest; zone sits between at 3000.
        /// </summary>
        public const int ZOOMSPACE_TIMER_RESOLUTION = 60000;
        public const int ZONE_TIMER_RESOLUTION = 3000;
        public const int FULL_TIMER_RESOLUTION = 33;
        public const int ARROW_FLASH = 200;

        #endregion


        #region layer dimensions

        /// <summary>
        /// Minimum sizes for the three layers, rising from zoomspace (47 by 40) to zone (100 by 90)
        /// to full (240 by 148). The full width of 240 appears in all three CONFIG names.
        /// </summary>
        public const int ZOOMSPACE_GUARANTEED_WIDTH = 47;
        public const int ZOOMSPACE_GUARANTEED_HEIGHT = 40;

        public const int ZONE_GUARANTEED_WIDTH = 100;
        public const int ZONE_GUARANTEED_HEIGHT = 90;

        public const int FULL_GUARANTEED_WIDTH = 240;
        public const int FULL_GUARANTEED_HEIGHT = 148;

        /// <summary>
        /// ZONE_BAR_THICKNESS (32) is twice ZOOMSPACE_BAR_THICKNESS (16), which is declared further
        /// down.
        /// </summary>
        public const int ZONE_BAR_THICKNESS = 32;

        /// <summary>
        /// The Z-button indicator dimension (17) is larger than the dimension for the numbered
        /// buttons below (10), and its offsets include fractional and negative values.
        /// </summary>
        public const float ZONE_ZBUTTON_INDICATOR_DIM = 17;
        public const float ZONE_ZBUTTON_XOFFSET = -0.5f;
        public const float ZONE_ZBUTTON_YOFFSET = -1;

        public const float ZONE_BUTTON_INDICATOR_DIM = 10f;
        /// <summary>
        /// The numbered button offsets pair up: buttons 1 and 7 share an x offset of 39 and buttons
        /// 3 and 9 an x offset of 0, while buttons 1 and 3 share a y offset of 5 and buttons 7 and
        /// 9 a y offset of 0.
        /// </summary>
        public const float ZONE_BUTTON1_XOFFSET = 39f;
        public const float ZONE_BUTTON1_YOFFSET = 5f;

        public const float ZONE_BUTTON3_XOFFSET = 0f;
        public const float ZONE_BUTTON3_YOFFSET = 5f;

        public const float ZONE_BUTTON7_XOFFSET = 39f;
        public const float ZONE_BUTTON7_YOFFSET = 0f;

        public const float ZONE_BUTTON9_XOFFSET = 0f;
        public const float ZONE_BUTTON9_YOFFSET = 0f;

        public const float ZONE_BOUNCE_FACTOR = 0.15f;

        public const int ZOOMSPACE_BAR_THICKNESS = 16;

        // zoomspace tile over-zoom eyecandy
        public const float ZOOMSPACE_BOUNCE_DIM = 1.2f;

        // zoomspace new service indicator dimensions
        public const int ZOOMSPACE_INDICATOR_DIM = 40;

        // zoomspace banner
        public const int TITLEBAR_HEIGHT = 26;

        // zoomspace MMA ad
        public const int MMA_AD_WIDTH = 215;
        public const int MMA_AD_HEIGHT = 34;

        /// <summary>
        /// Only the 320x240 configuration has a zero-menu grid offset constant; the other two
        /// configurations have none in this class.
        /// </summary>
        public const float ZERO_MENU_GRID_HOFFSET_320x240 = 8.0f;


        #endregion

        // object layout config

        public const int CLICK_THRESHOLD = 15;
        /// <summary>
        /// Multiplying by 1 leaves a value unchanged, so this constant changes nothing until it is
        /// given another value.
        /// </summary>
        public const float NAVIGATION_MULTIPLIER = 1f;

        public const string ZZ_FONT_NAME = "Segoe Condensed";

        /// <summary>
        /// The value 3 is a cap: anything counted against it may reach 3 but not go past it.
        /// </summary>
        public const int MAX_QUEUED_ANIMATIONS = 3;
        /// <summary>
        /// Together these mark a band one percent either side of 1.0. A scale of 1.005 falls inside
        /// it; 0.98 and 1.02 fall outside.
        /// </summary>
        public const float MIN_UNITY_SCALE = 0.99f;
        public const float MAX_UNITY_SCALE = 1.01f;

        #region colors

        /// <summary>
        /// Unlike the const members, these static fields can change at run time; the static
        /// constructor below gives them their starting values.
        /// </summary>
        public static Color BGND_COLOR;

        public static Color ZOOMSPACE_BAR_COLOR;
        public static Color ZOOMSPACE_SHADOW_COLOR;
        public static Color ZOOMSPACE_TILE_BORDER_COLOR;

        public static Color ZONE_BAR_COLOR;
        public static Color ZONE_LABEL_COLOR;

        public static Color FULL_SPONSOR_BGND_COLOR;
        public static Color STATE_TILE_BGND_COLOR;

        public static Color NETWORK_WAIT_COLOR1;
        public static Color NETWORK_WAIT_COLOR2;

        public static Color RATING_MENU_ACTIVE_BORDER_COLOR;
        public static Color RATING_MENU_INACTIVE_BORDER_COLOR;
        public static Color RATING_MENU_ACTIVE_TEXT_COLOR;
        public static Color RATING_MENU_INACTIVE_TEXT_COLOR;
        public static Color RATING_MENU_BACKGROUND_COLOR;

        public static Color COLOR_WHITE;
        public static Color COLOR_GREY;
        public static Color COLOR_BLACK;

        public static Color ZERO_MENU_BACKGROUND_COLOR;
        public static Color ZERO_MENU_BAR_GREEN1;
        public static Color ZERO_MENU_BAR_GREEN2;
        public static Color ZERO_MENU_BAR_GREEN3;
        public static Color ZERO_MENU_BOX_GREEN1;
        public static Color ZERO_MENU_BOX_GREEN2;
        public static Color ZERO_MENU_BOX_GREEN3;
        public static Color ZERO_MENU_BOX_GREY1;
        public static Color ZERO_MENU_BOX_GREY2;
        public static Color ZERO_MENU_BOX_GREY3;
        public static Color ZERO_MENU_SHADOW_GREY1;
        public static Color ZERO_MENU_SHADOW_GREY2;
        public static Color ZERO_MENU_SHADOW_GREY3;

        public static Color ZERO_MENU_GRID_HIGHLIGHT;

        public static WrappedTypes.Brush CANVAS_BACKGROUND;

        public static Color WIDGET_TRANSPARENT_COLOR;
        public static Color WIDGET_ENABLED_TEXT_COLOR;
        public static Color WIDGET_DISABLED_TEXT_COLOR;
        public static Pen TEXTBOX_BORDER_PEN;

        public static Color MENU_BGND_COLOR;
        public static RectangleF BUTTON4_TEXT_BOUNDS;
        public static float BUTTON4_TEXT_DIST_FROM_RIGHT_EDGE;
        public static float BUTTON4_TEXT_Y;
        public static float BUTTON4_TEXT_WIDTH;
        public static float BUTTON4_TEXT_HEIGHT;

        public static RectangleF BUTTON6_TEXT_BOUNDS;
        public static WrappedTypes.Color BUTTON4_TEXT_COLOR;
        public static WrappedTypes.Color BUTTON6_TEXT_COLOR;

        public static int RATING_MENU_FOCUS_PRIORITY;

        public static Color DIALOG_BGND_COLOR;
        public static Color DIALOG_LINE_COLOR;

        public const int SOFTKEY_LEFT = 112;
        public const int SOFTKEY_RIGHT = 113;

        /// <summary>
        /// C# runs a static constructor at most once, before the first read of a static field or
        /// the first instance is created. Reading a const member does not trigger it. Fields not
        /// assigned here, such as ZOOMSPACE_SHADOW_COLOR, ZONE_LABEL_COLOR, MENU_BGND_COLOR,
        /// TEXTBOX_BORDER_PEN and the four BUTTON4_TEXT floats, read as default(Color), null or 0
        /// until other code assigns them.
        /// </summary>
        static Constants()
        {
            BGND_COLOR = Color.Black;
            ZOOMSPACE_BAR_COLOR = Color.White;
            ZOOMSPACE_TILE_BORDER_COLOR = Color.Gray;
            // Color.FromArgb with three arguments gives an opaque color with alpha 255.
            // ZONE_BAR_COLOR, FULL_SPONSOR_BGND_COLOR and DIALOG_BGND_COLOR get the same 64,64,64
            // grey through separate assignments. Color is a struct, so reassigning one later
            // leaves the others unchanged.
            ZONE_BAR_COLOR = Color.FromArgb(64, 64, 64);
            FULL_SPONSOR_BGND_COLOR = Color.FromArgb(64, 64, 64);
            STATE_TILE_BGND_COLOR = Color.Black;
            NETWORK_WAIT_COLOR1 = Color.Orange;
            NETWORK_WAIT_COLOR2 = Color.Yellow;
            RATING_MENU_ACTIVE_BORDER_COLOR = Color.Orange;
            RATING_MENU_INACTIVE_BORDER_COLOR = Color.Gray;
            RATING_MENU_ACTIVE_TEXT_COLOR = Color.Black;
            RATING_MENU_INACTIVE_TEXT_COLOR = Color.Gray;
            RATING_MENU_BACKGROUND_COLOR = Color.White;
            COLOR_WHITE = Color.White;
            COLOR_GREY = Color.Gray;
            COLOR_BLACK = Color.Black;
            ZERO_MENU_BACKGROUND_COLOR = Color.Black;
            // In each green and grey family, only the member numbered 3 is set here.
            ZERO_MENU_BAR_GREEN3 = Color.FromArgb(45, 138, 62);
            ZERO_MENU_BOX_GREEN3 = Color.FromArgb(200, 235, 205);
            ZERO_MENU_BOX_GREY3 = Color.FromArgb(225, 225, 225);
            ZERO_MENU_SHADOW_GREY3 = Color.FromArgb(160, 160, 160);
            ZERO_MENU_GRID_HIGHLIGHT = Color.Orange;
            CANVAS_BACKGROUND = new WrappedTypes.Brush(Color.White);
            WIDGET_TRANSPARENT_COLOR = Color.Magenta;
            WIDGET_ENABLED_TEXT_COLOR = Color.Black;
            WIDGET_DISABLED_TEXT_COLOR = Color.Gray;
            BUTTON4_TEXT_COLOR = new WrappedTypes.Color(Color.White);
            BUTTON6_TEXT_COLOR = new WrappedTypes.Color(Color.White);
            // Right of the key's digit on the 80x24 Full-4 and Full-6 images.
            BUTTON4_TEXT_BOUNDS = new RectangleF(14, 0, 66, 24);
            // Both rectangles start 14 in and are 66 wide, so 14 + 66 = 80 reaches the right edge,
            // and a height of 24 spans the image top to bottom. RectangleF is a struct, so each
            // field holds its own copy, and changing BUTTON4_TEXT_BOUNDS does not move
            // BUTTON6_TEXT_BOUNDS.
            BUTTON6_TEXT_BOUNDS = new RectangleF(14, 0, 66, 24);
            RATING_MENU_FOCUS_PRIORITY = 3;
            DIALOG_BGND_COLOR = Color.FromArgb(64, 64, 64);
            DIALOG_LINE_COLOR = Color.Gray;
        }

        #endregion

        public const int CANVAS_INTER_GAP = 2;

        public const int CANVAS_BORDER_GAP = 5;
        public const int CANVAS_RADIUS = 8;

        public const int WIDGET_HGAP = 4;
        public const int WIDGET_FONT_SIZE = 10;
        public const int WIDGET_SMALL_FONT_SIZE = 8;

        public const int WIDGET_TEXTBOX_WIDTH = 100;
        public const int WIDGET_TEXTBOX_SUGGESTION_HEIGHT = 85;

        /// <summary>
        /// Menu margins are 40 at the top and 10 at the bottom, with MENU_MARGIN_HOR at 10.
        /// MENU_MAX_ITEMS is a float like its neighbours, so comparing it with an int count
        /// promotes the count to float.
        /// </summary>
        public const float MENU_MARGIN_HOR = 10;
        public const float MENU_MARGIN_TOP = 40;
        public const float MENU_MARGIN_BOTTOM = 10;
        public const float MENU_INTER_VGAP = 3;
        public const float MENU_MAX_ITEMS = 6;
        public const float MENU_XOFFSET = 5;
        public const float MENU_YOFFSET = 2;

        /// <summary>
        /// Dialogs use the same top margin as menus (40) but a larger bottom margin: 25 against
        /// MENU_MARGIN_BOTTOM's 10.
        /// </summary>
        public const float DIALOG_MARGIN_TOP = 40f;
        public const float DIALOG_MARGIN_BOTTOM = 25f;

        /// <summary>
        /// These are literal on-screen labels, not store keys, so changing them changes the
        /// displayed text directly.
        /// </summary>
        public const string DIALOG_BUTTON_TEXT = "Ok";

        public const string SEARCH_BUTTON_LABEL = "Search";
        public const string SEND_BUTTON_LABEL = "Send";
        public const string ADDTILE_BUTTON_LABEL = "Add Tile";

        // error strings
        public const string ERROR_LOADING_FROM_STORE = "Error loading from store folder ";
        public const string ZERO_MENU_EMPTY_LIST = "No items in list";

        /// <summary>
        /// Like ERROR_LOADING_FROM_STORE, these two strings end in a space, so appending a name
        /// reads correctly; for example, LOADING_LABEL plus a tile name gives "Loading " followed
        /// by that name. ZERO_MENU_EMPTY_LIST has no trailing space.
        /// </summary>
        public const string TILE_LOAD_ERROR = "Error adding tile ";
        public const string LOADING_LABEL = "Loading ";

        // dispatch priorities
        public const string TASKNAME_CACHE_ZOOMSPACELAYER = "cache_zsl";
        /// <summary>
        /// The two cache task names stand alone, while the four tile task names end in an
        /// underscore.
        /// </summary>
        public const string TASKNAME_CACHE_ZONE = "cache_zone";
        public const string TASKNAME_ADD_TILE = "add_";
        public const string TASKNAME_LOAD_TILE = "load_";
        public const string TASKNAME_CALL_TILE_ONLOAD = "onload_";
        public const string TASKNAME_CALL_ON_SYNC_SET_COMPLETE = "synccomplete_";

        /// <summary>
        /// The tile priorities rise in step order: add 10, adding complete 29, load 30, loading
        /// complete 50, onload 60, onload complete 80. Each completion value falls between its own
        /// step and the next one; for example, 29 is above 10 and just below 30.
        /// </summary>
        public const int PRIORITY_TILE_ADD = 10;
        public const int PRIORITY_TILE_ADDING_COMPLETE = 29;
        public const int PRIORITY_TILE_LOAD = 30;
        public const int PRIORITY_TILE_LOADING_COMPLETE = 50;
        public const int PRIORITY_TILE_ONLOAD = 60;
        public const int PRIORITY_TILE_ONLOAD_COMPLETE = 80;

        // Services
        public const int PRIORITY_CACHE_ZONE = 100;
        /// <summary>
        /// This is defined as PRIORITY_CACHE_ZONE rather than as a literal, so changing
        /// PRIORITY_CACHE_ZONE moves both cache priorities together.
        /// </summary>
        public const int PRIORITY_CACHE_ZOOMSPACELAYER = PRIORITY_CACHE_ZONE;
        public const int PRIORITY_ON_SYNC_SET_COMPLETE = 110;

        /// <summary>
        /// This shares PRIORITY_ON_SYNC_SET_COMPLETE's value (110) in the same way, by reference to
        /// that constant.
        /// </summary>
        public const int PRIORITY_AD_SYNC_COMPLETE = PRIORITY_ON_SYNC_SET_COMPLETE;

        /// <summary>
        /// The entries from here to PRIORITY_COMPLETED_TILE_DOWNLOAD are all 200, but each is its
        /// own literal, so they stay equal only as long as every one is edited together.
        /// </summary>
        public const int PRIORITY_DOWNLOAD_METADATA_FOR_DELETE = 200;
        public const int PRIORITY_DOWNLOAD_METADATA_FOR_FEATURED_CALLBACK = 200;

        public const int PRIORITY_GALLERY_SERVICE_REQUEST = 200;

        public const int PRIORITY_INBOX_SERVICE_MESSAGE_RECEIVED = 200;
        public const int PRIORITY_INBOX_SERVICE_REQUEST = 200;
        public const int PRIORITY_COMPLETED_TILE_DOWNLOAD = 200;
        /// <summary>
        /// At 10, this equals PRIORITY_TILE_ADD and is far below the 200 used by the other
        /// completion entries.
        /// </summary>
        public const int PRIORITY_COMPLETED_TILE_SEND = 10;

        // tos text
        public const string CORP_MY_SITE = "my.tileportal.example";
        /// <summary>
        /// Each page path begins with a slash and CORP_MY_SITE has no trailing one, so joining host
        /// and path gives a single separator. Neither part includes a scheme.
        /// </summary>
        public const string CORP_TOS_PAGE = @"/html/mobile_tos.html";
        public const string CORP_EULA_PAGE = @"/html/mobile_eula.html";
        public const string CORP_PRIVACY_PAGE = @"/html/mobile_privacy.html";
        public const string CORP_SIGNUP_PAGE = @"/account/signup";
        public const string CORP_LOST_PASSWD_PAGE = @"/account/lost_password";
    }
}
