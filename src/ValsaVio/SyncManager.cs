/*
 * Plain configuration holders. SyncSetConfig groups store-path/URL pairs with an age and a shelf
 * life, SyncPairConfig is one such pair, and SyncTreeConfig names a store path and three handler
 * strings. The handler strings are only stored here.
 */
using System;
using System.Collections;
using ValsaVio.Runtime.Interop;

namespace ValsaVio
{
	public class SyncSetConfig
	{

		// Holds the sync pairs of this set.
		protected ArrayList _pairs;

		protected string _id = null;
		/// <summary>
		/// In seconds; 86400 is one day.
		/// </summary>
		protected long _shelfLife = 60 * 60 * 24; // 1 Day
		/// <summary>
		/// Set when the object is built, so a new set starts at age 0.
		/// </summary>
		protected DateTime _timeStamp = DateTime.Now;
		protected string _onCompleteFunction = null;
		protected string _onErrorFunction = null;

		public SyncSetConfig()
		{
			_pairs =  new  ArrayList();
		}

		public bool stale
		{
			get
			{
				// Example: with the default shelf life, a set stamped at 08:00 is stale from 08:00
				// the next day, that moment included.
				return(_timeStamp.AddSeconds(_shelfLife) <= DateTime.Now);	
			}
		}
		
		public string id
		{
			get
			{
				return _id;
			}
			set
			{
				_id = value;
			}
		}
		public long shelfLife
		{
			get
			{
				return _shelfLife;
			}
			set
			{
				_shelfLife = value;
			}
		}

		public DateTime timeStamp
		{
			get
			{
				return _timeStamp;
			}
			set
			{
				_timeStamp = value;	
			}	
		}

		public long age
		{
			get
			{
				// Whole seconds since the time stamp, fractions dropped.
				return (long)DateTime.Now.Subtract(_timeStamp).TotalSeconds;
			}
			set
			{
				// Moves the time stamp back; age = 3600 with a shelf life of 86400 leaves 82800
				// seconds until stale.
				_timeStamp = DateTime.Now.AddSeconds(-value);
			}	
		}
		
		public string onError
		{
			get
			{
				return _onErrorFunction;
			}
			set
			{
				_onErrorFunction = value;
			}
		}

		public string onComplete
		{
			get
			{
				return _onCompleteFunction;
			}
			set
			{
				_onCompleteFunction = value;
			}
		}


		public SyncPairConfig getSyncPairByPath(string path)
		{
			// Exact, case-sensitive path match; the first match wins.
			foreach(SyncPairConfig config in _pairs)
				if (config.storePath == path)
					return config;	
			return null;
		}

		/// <summary>
		/// Keeps one pair per path: an existing pair only gets its URL replaced, otherwise a new
		/// pair is appended.
		/// </summary>
		public SyncPairConfig addSyncPair(string path, string url)
		{
			SyncPairConfig config = getSyncPairByPath(path);
			if( null == config)
			{
				config = new SyncPairConfig();
				config.storePath = path;
				_pairs.Add(config);
			}
			if(config.url != url)
				config.url = url;
			return config;
		}

		public ArrayList pairs
		{
			get
			{
				// The live list, so changes made by callers affect the set.
				return _pairs;
			}
		}
	}


	public class SyncPairConfig
	{
		private string _storePath;
		private string _url;

		public string storePath
		{
			get
			{
				return _storePath;
			}
			set
			{
				_storePath = value;
			}
		}
		public string url
		{
			get
			{
				return _url;
			}
			set
			{
				_url = value;
			}
		}
	}


	public class SyncTreeConfig
	{
		protected string _id = null;
		protected string _storePath = null;
		protected string _onStartedFunction = null;
		protected string _onFailedFunction = null;
		protected string _onSucceededFunction = null;

		public SyncTreeConfig()
		{
		}

		public string id
		{
			get
			{
				return _id;
			}
			set
			{
				_id = value;
			}
		}
		public string  storePath
		{
			get
			{
				return _storePath;
			}
			set
			{
				_storePath = value;
			}
		}
		public string onStarted
		{
			get
			{
				return _onStartedFunction;
			}
			set
			{
				_onStartedFunction = value;
			}
		}
		public string onFailed
		{
			get
			{
				return _onFailedFunction;
			}
			set
			{
				_onFailedFunction = value;
			}
		}
		public string onSucceeded
		{
			get
			{
				return _onSucceededFunction;
			}
			set
			{
				_onSucceededFunction = value;
			}
		}
	}

}
