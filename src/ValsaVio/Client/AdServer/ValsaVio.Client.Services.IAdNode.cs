/*
 * Declares an ad entry that can be sorted, stored and deleted. It exposes image data, an
 * impression limit and a counter, an expiry date, a weight, and tracking and click settings.
 * Implementers also turn an image URL into an image for a tile over a Connection and report a
 * processing state.
 */
namespace ValsaVio.Client.AdServer
{
    using System;
    using ValsaVio.Runtime.Interop;
    using ValsaVio.Client;
	using ValsaVio.Client.Network;

    public interface IAdNode : IComparable, IAdsStoreNode
    {
        AdsAdNode.ProcessImageState ProcessUrlToImage(string imageUrl, Connection connection, string tileid);

        // Stored ad properties utilitezed wiithin the ZZ runtime
        string Name { get; }
        int MaxImpressions { get; }
        int CurrentImpressions { get; set; }
        void increment_CurrentImpressions();
        DateTime ExpirationDate { get; }
        ZZBitmap Bitmap { get; }
        string BitmapImagePath { get; }
        void set_Bitmap(string image_path);
        string ImageSourceUrl { get; }
        int Weight { get; set; }
        string TrackingUrl { get; }
        string ClickAction { get; }
        string ClickActionParam { get; set; }
        string ClickTrackingUrl { get; }

        int CompareTo(AdsAdNode right);
    }
}
