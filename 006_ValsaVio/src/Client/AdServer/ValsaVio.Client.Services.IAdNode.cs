namespace ValsaVio.Client.AdServer
{
    using System;
    using ValsaVio.Runtime.Interop;
    using ValsaVio.Client;
	using ValsaVio.Client.Network;

    /// <summary>
    /// Ad entry that can be sorted, stored and deleted.
    /// </summary>
    public interface IAdNode : IComparable, IAdsStoreNode
    {
        /// <summary>
        /// Loads the image at the URL for the tile over the given connection and reports the
        /// resulting state.
        /// </summary>
        AdsAdNode.ProcessImageState ProcessUrlToImage(string imageUrl, Connection connection, string tileid);

        // Stored ad properties utilitezed wiithin the ZZ runtime
        int get_MaxImpressions();
        int get_CurrentImpressions();
        void set_CurrentImpressions(int value);
        void increment_CurrentImpressions();
        DateTime get_ExpirationDate();
        ZZBitmap get_Bitmap();
        string get_BitmapImagePath();
        void set_Bitmap(string image_path);
        string get_ImageSourceUrl();
        int get_Weight();
        void set_Weight(int value);
        string get_TrackingUrl();
        string get_ClickAction();
        string get_ClickActionParam();
        void set_ClickActionParam(string s);
        string get_ClickTrackingUrl();

        /// <summary>
        /// Typed overload next to IComparable.CompareTo(object).
        /// </summary>
        int CompareTo(AdsAdNode right);
    }
}
