/*
 * Holds one ad's data as a fixed snapshot: name, impression counts, expiration date, a loaded
 * bitmap, image path and URL, weight, and tracking and click strings. It can be filled by copying
 * another IAdNode or from raw values, and either way the image is loaded from disk. Both
 * constructors read GlobalAdStore.SingletonAdStore to build the path of a default ad image, so the
 * store must exist before any node is made. The interface members return the stored fields, and
 * the setters and mutating methods leave the node unchanged.
 */
using System;
using System.Drawing;

using System.IO;

using ValsaVio.Client;				// ZZBitmap
using ValsaVio.Client.Network;		// Connection
using ValsaVio.Diagnostics;			// CONSTRAINT

namespace ValsaVio.Client.AdServer
{
	public class RealAdNode : IAdNode, IComparable, IAdsStoreNode
	{		
		private readonly string _name;
		private readonly int _maxi;
		private readonly int _curi;
		private readonly DateTime _expd;
		private readonly Bitmap _bm;
		private readonly string _path;
		private readonly string _image_url;
		private readonly int _weight;
		private readonly string _track;
		private readonly string _clickaction;
		private readonly string _clickparam;
		private readonly string _clicktrack;
				
		/// <summary>
		/// Size of the default ad image used in both constructors: 215 wide by 34 high.
		/// </summary>
		private readonly int MMA_HEIGHT = 34;
		private readonly int MMA_WIDTH = 215;	

		/// <summary>
		/// This overloaded constructor takes an IAdNode and re-uses its already-loaded data and
		/// bitmap.  This is a functional copy constructor.
		/// </summary>
		public RealAdNode(AdServer.IAdNode ad)
		{
			this._name = ad.Name;
			this._maxi = ad.MaxImpressions;
			this._curi = ad.CurrentImpressions;
			this._expd = ad.ExpirationDate;

			// Reads the source's bitmap wrapper. For a RealAdNode source, each read wraps the
			// stored Bitmap in a new ZZBitmap.
			ZZBitmap b = ad.Bitmap;
			// Sets the default ad image only when the source has no error image, so an error image
			// that is already set is kept.
			if(null == b.GetErrorImage())
			{
				string err = System.IO.Path.Combine(
					GlobalAdStore.SingletonAdStore._file_system_store_root,
					"ads/defaultad.png");			
				{
					b.SetErrorImage(new ZZBitmap(err, this.MMA_WIDTH, this.MMA_HEIGHT));
				}
			}
			// Only the inner Bitmap is kept, not the ZZBitmap wrapper.
			this._bm = b.Bitmap;

			_path = ad.BitmapImagePath;
			_image_url = ad.ImageSourceUrl;
			_weight = ad.Weight;
			_track = ad.TrackingUrl;
			_clickaction = ad.ClickAction;
			_clickparam = ad.ClickActionParam;
			_clicktrack = ad.ClickTrackingUrl;

			// These checks run after every field is assigned, so a failure message can include the
			// name. The raw-value constructor makes no such checks.
			CONSTRAINT.REQUIRE(_name != null, "[AdsAdNode] : Name cannot be null");
			CONSTRAINT.REQUIRE(_bm != null, "[AdsAdNode] : ZZBitmap cannot be null :"+_name);
			CONSTRAINT.REQUIRE(_path != null, "[AdsAdNode] : Image Path cannot be null :"+_name);
			CONSTRAINT.REQUIRE(_image_url != null, "[AdsAdNode] : Image URL cannot be null :"+_name);
			CONSTRAINT.REQUIRE(_track != null, "[AdsAdNode] : Tracking Url cannot be null :"+_name);
			CONSTRAINT.REQUIRE(_clickaction != null, "[AdsAdNode] : Click Action cannot be null :"+_name);
			CONSTRAINT.REQUIRE(_clickparam != null, "[AdsAdNode] : Click Parameter cannot be null :"+_name);
			CONSTRAINT.REQUIRE(_clicktrack != null, "[AdsAdNode] : Click Tracking Url cannot be null :"+_name);
		}

		public RealAdNode(
			string name,
			int max_impressions,
			int current_impressions,
			DateTime expiration_date,
			string image_path_on_disk,
			string image_url,
			int ad_weight,
			string ad_impression_tracking_url,
			string click_action,
			string click_param,
			string click_tracking_url
			)
		{
			this._name = name;
			this._maxi = max_impressions;
			this._curi = current_impressions;
			this._expd = expiration_date;
			string err = System.IO.Path.Combine(
				GlobalAdStore.SingletonAdStore._file_system_store_root, 
				"ads/defaultad.png");
			// The default image is built first and passed in with the on-disk path. For example,
			// the root "C:\store" gives "C:\store\ads/defaultad.png".
			ZZBitmap bad = new ZZBitmap(err, this.MMA_WIDTH, this.MMA_HEIGHT);
			this._bm = new ZZBitmap(image_path_on_disk, bad).Bitmap;
			this._path = image_path_on_disk;
			this._image_url = image_url;
			this._weight = ad_weight;
			this._track = ad_impression_tracking_url;
			this._clickaction = click_action;
			this._clickparam = click_param;
			this._clicktrack = click_tracking_url;
		}
#region IAdNode embedded
		/// <summary>
		/// Ignores its arguments and always reports URL_ERROR_NO_FILENAME, because the image is
		/// fixed at construction.
		/// </summary>
		AdsAdNode.ProcessImageState IAdNode.ProcessUrlToImage(string imageUrl, Connection connection, string tileid) { return AdsAdNode.ProcessImageState.URL_ERROR_NO_FILENAME; }
		int IAdNode.MaxImpressions { get { return this._maxi; } }
		/// <summary>
		/// The setter discards the value, so the count stays as constructed.
		/// </summary>
		int IAdNode.CurrentImpressions{get{return this._curi;} set{}}
		void IAdNode.increment_CurrentImpressions(){}
		DateTime IAdNode.ExpirationDate{get{return this._expd;}}
		/// <summary>
		/// Each read returns a new wrapper around the same stored Bitmap.
		/// </summary>
		ZZBitmap IAdNode.Bitmap{get{ return new ZZBitmap(this._bm);}}
		string IAdNode.BitmapImagePath{get{return this._path;}}
		void IAdNode.set_Bitmap(string image_path){}
		string IAdNode.ImageSourceUrl{get{return this._image_url;}}
		int IAdNode.Weight{get{return this._weight;} set{}}
		string IAdNode.TrackingUrl{get{return this._track;}}
		string IAdNode.ClickAction{get{return this._clickaction;}}
		string IAdNode.ClickActionParam{get{return this._clickparam;} set{}}
		string IAdNode.ClickTrackingUrl{get{return this._clicktrack;}}
		/// <summary>
		/// Returns 0 for any argument, so every pair of nodes compares equal here and in the
		/// IComparable version below.
		/// </summary>
		int IAdNode.CompareTo(AdsAdNode right){return 0;}
		public string toString(){return string.Empty;}
#endregion

#region IAdsStoreNode
		public string Name { get { return _name; } }
		string IAdsStoreNode.get_Name() { return _name; }
		public void Delete() { }
#endregion
		#region IComparable Members
		int IComparable.CompareTo(object obj) { return 0; }
#endregion
	}// end class RealAdNode
}
