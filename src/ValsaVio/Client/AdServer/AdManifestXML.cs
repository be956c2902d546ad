/*
 * Collects string keys for ad manifest entries under the root name "ads", and each key has a
 * matching _TYPE field that gives its value's kind as "string", "int", "date" or "bitmap". As a
 * struct holding only static fields, an instance carries no data.
 */
namespace ValsaVio.Client.AdServer
{
    public struct AdManifestXML
    {
        public static readonly string AD_ROOT = "ads";
        //CLICK
        public static readonly string CLICK_ACTION = "click/click_action";
        /// <summary>
        /// The click keys are slash-separated paths, so they sit one level below a click element,
        /// while the other keys are flat names.
        /// </summary>
        public static readonly string CLICK_ACTION_TYPE = "string";
        public static readonly string CLICK_PARAMETER = "click/click_param";
        public static readonly string CLICK_PARAMETER_TYPE = "string";
        public static readonly string CLICK_TRACKINGURL = "click/click_track";
        public static readonly string CLICK_TRACKINGURL_TYPE = "string";

        //OTHER
        public static readonly string CURRENT_IMPRESSIONS = "curi";
        public static readonly string CURRENT_IMPRESSIONS_TYPE = "int";

        public static readonly string EXPIRATION_DATE = "exp";
        public static readonly string EXPIRATION_DATE_TYPE = "date";

        /// <summary>
        /// IMAGE_BITMAP is the only key whose type is "bitmap" and not a text or numeric kind.
        /// </summary>
        public static readonly string IMAGE_BITMAP = "bitmap";
        public static readonly string IMAGE_BITMAP_TYPE = "bitmap";

        public static readonly string IMAGE_PATH = "image";
        public static readonly string IMAGE_PATH_TYPE = "string";

        public static readonly string IMAGE_URL = "url";
        public static readonly string IMAGE_URL_TYPE = "string";

        public static readonly string MAXIMUM_IMPRESSIONS = "maxi";
        public static readonly string MAXIMUM_IMPRESSIONS_TYPE = "int";

        public static readonly string TRACKINGURL = "track";
        public static readonly string TRACKINGURL_TYPE = "string";

        public static readonly string WEIGHT = "weight";
        public static readonly string WEIGHT_TYPE = "int";
    }
}
