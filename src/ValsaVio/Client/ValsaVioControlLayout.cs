/*
 * Maps the chosen screen resolution to five store folder names, then fills the control's size,
 * gap, offset and zero-menu image fields from those folders. The order inside the setter matters:
 * the folder fields are set first because every read after the switch goes through them. Integers
 * come through StoreInt and images through Store.BitmapItem, and the two behave differently when
 * an item is missing.
 */
namespace ValsaVio.Client
{
    using System.Drawing;

    /// <summary>
    /// The screen-resolution half of the control: picks the per-size store folders and reads the
    /// screen, canvas, gap and offset sizes and the zero-menu images from them.
    /// </summary>
    public partial class ValsaVioControl
    {
        /// <summary>
        /// Setting it selects the ui/config, UI/Common, UI/ZoomSpace, UI/Zone and UI/Full folders
        /// of that size and reloads every value taken from them.
        /// </summary>
        public ScreenResolutions ScreenResolution {
            get { return this._screenResolution; }
            set {
                this._screenResolution = value;
                // Only two values are matched; any other value, including one outside the named
                // ones, gets the 240x320 folders.
                switch (value) {
                    case ScreenResolutions.SR240x240:
                        this._store_ui_config_res = Constants.STORE_UI_CONFIG_240x240;
                        this._store_ui_common_res = Constants.STORE_UI_COMMON_240x240;
                        this._store_ui_zoomspace_res = Constants.STORE_UI_ZOOMSPACE_240x240;
                        this._store_ui_zone_res = Constants.STORE_UI_ZONE_240x240;
                        this._store_ui_full_res = Constants.STORE_UI_FULL_240x240;
                        break;
                    case ScreenResolutions.SR320x240:
                        this._store_ui_config_res = Constants.STORE_UI_CONFIG_320x240;
                        this._store_ui_common_res = Constants.STORE_UI_COMMON_320x240;
                        this._store_ui_zoomspace_res = Constants.STORE_UI_ZOOMSPACE_320x240;
                        this._store_ui_zone_res = Constants.STORE_UI_ZONE_320x240;
                        this._store_ui_full_res = Constants.STORE_UI_FULL_320x240;
                        break;
                    default:
                        this._store_ui_config_res = Constants.STORE_UI_CONFIG_240x320;
                        this._store_ui_common_res = Constants.STORE_UI_COMMON_240x320;
                        this._store_ui_zoomspace_res = Constants.STORE_UI_ZOOMSPACE_240x320;
                        this._store_ui_zone_res = Constants.STORE_UI_ZONE_240x320;
                        this._store_ui_full_res = Constants.STORE_UI_FULL_240x320;
                        break;
                }

                // A missing key stops the setter at that read: StoreInt throws, leaving
                // _screenResolution, the folder fields and the values read so far changed, while
                // the values after the failing key keep those of the previous resolution.
                string config = this._store_ui_config_res;
                this._screenDim = new Size(StoreInt(config, Constants.STORE_SCREEN_WIDTH), StoreInt(config, Constants.STORE_SCREEN_HEIGHT));
                this._thumbCanvasWidth = StoreInt(config, Constants.STORE_THUMB_TILE_WIDTH);
                this._thumbCanvasHeight = StoreInt(config, Constants.STORE_THUMB_TILE_HEIGHT);
                this._quarterCanvasWidth = StoreInt(config, Constants.STORE_QUARTER_TILE_WIDTH);
                this._quarterCanvasHeight = StoreInt(config, Constants.STORE_QUARTER_TILE_HEIGHT);
                this._fullCanvasWidth = StoreInt(config, Constants.STORE_FULL_TILE_WIDTH);
                this._fullCanvasHeight = StoreInt(config, Constants.STORE_FULL_TILE_HEIGHT);
                this._fullCanvasSplitHeight = StoreInt(config, Constants.STORE_FULL_TILE_SPLIT_HEIGHT);
                this._fullSponsorHeight = StoreInt(config, Constants.STORE_FULL_TILE_SPONSOR_HEIGHT);

                string zoomspace = this._store_ui_zoomspace_res;
                this._zoomspaceCenterHGap = StoreInt(zoomspace, Constants.STORE_ZOOOMSPACE_CENTER_HGAP);
                this._zoomspaceCenterVGap = StoreInt(zoomspace, Constants.STORE_ZOOOMSPACE_CENTER_VGAP);
                this._zoomspaceHGap = StoreInt(zoomspace, Constants.STORE_ZOOMSPACE_HGAP);
                this._zoomspaceVGap = StoreInt(zoomspace, Constants.STORE_ZOOMSPACE_VGAP);
                this._zoomspaceHOffset = StoreInt(zoomspace, Constants.STORE_ZOOMSPACE_HOFFSET);
                this._zoomspaceVOffset = StoreInt(zoomspace, Constants.STORE_ZOOMSPACE_VOFFSET);

                this._zoneHGap = StoreInt(this._store_ui_zone_res, Constants.STORE_ZONE_HGAP);
                this._zoneVGap = StoreInt(this._store_ui_zone_res, Constants.STORE_ZONE_VGAP);

                // Unlike StoreInt, which adds its own slashes, the image paths get them here;
                // folder F and key K give "/F/K".
                string common = "/" + this._store_ui_common_res + "/";
                // BitmapItem gives null for a missing item or one that is not a ZZBitmap, so an
                // image field can end up null without an exception.
                this._zeroMenuImage = Store.BitmapItem(common + Constants.STORE_ZERO_MENU);
                this._zeroMenuFocusedImage = Store.BitmapItem(common + Constants.STORE_ZERO_MENU_FOCUSED);
                this._zeroMenuInboxImage = Store.BitmapItem(common + Constants.STORE_ZERO_MENU_INBOX);
                this._zeroMenuInboxFocusedImage = Store.BitmapItem(common + Constants.STORE_ZERO_MENU_INBOX_FOCUSED);
            }
        }

        /// <summary>
        /// Looks up "/folder/key" and unboxes its value. A missing node comes back as
        /// NullStorageNode with a null value, so the cast throws NullReferenceException; a value
        /// stored as anything but a boxed int, such as the text "240", throws InvalidCastException.
        /// </summary>
        private static int StoreInt(string folder, string key) {
            return (int)Store.getNode("/" + folder + "/" + key).value;
        }
    }
}
