namespace ValsaVio.Client
{
	using ValsaVio.Runtime.Interop;

	/// <summary>
	/// The script and UI face of a store node. onChange handlers get this node as the sender.
	/// </summary>
	[ScriptExport]
	public class StorageNode : IStorageNode
	{
		internal StorageProviderReference _Store;
		private ClientEventHandler _onChange;
		private EventDelegateWrapper _changeWrapper;

		public StorageNode(IStorageProvider sp)
		{
			_Store = sp.GetNonVolatileReference();
		}

		[ScriptExport]
		public object value
		{
			get { return _Store.Value; }
			set { _Store.Value = value; }
		}

		/// <summary>
		/// The node at itemKey, or NullStorageNode.Instance when there is none.
		/// </summary>
		[ScriptExport]
		public IStorageNode getNode(string itemKey)
		{
			return _Wrap(_Store.FindKey(itemKey));
		}

		[ScriptExport]
		public IStorageNode parent
		{
			get { return _Wrap(_Store.Parent); }
		}

		[ScriptExport]
		public int numChildren
		{
			get { return _Store.SubItemCount; }
		}

		[ScriptExport]
		public string[] childrenKeys
		{
			get { return _Store.GetSubItemKeys(); }
		}

		/// <summary>
		/// Opens the node at itemKey, creating it and the nodes on its path when missing.
		/// </summary>
		[ScriptExport]
		public IStorageNode createNode(string itemKey)
		{
			return new StorageNode(_Store.OpenKey(itemKey));
		}

		[ScriptExport]
		public void remove()
		{
			_Store.Delete();
		}

		[ScriptExport]
		public event ClientEventHandler onChange
		{
			add
			{
				lock (this)
				{
					if (_changeWrapper == null)
					{
						_changeWrapper = new EventDelegateWrapper(new ClientEventHandler(_Changed), true);
						_Store.AttachDelegate(StorageNodeEventKey.OnPostSetEventKey, _changeWrapper);
					}
					_onChange += value;
				}
			}
			remove
			{
				lock (this)
				{
					_onChange -= value;
					if (_onChange == null && _changeWrapper != null)
					{
						_Store.DetachDelegate(StorageNodeEventKey.OnPostSetEventKey, _changeWrapper);
						_changeWrapper = null;
					}
				}
			}
		}

		public IStorageNode FindKey(string itemKey)
		{
			return getNode(itemKey);
		}

		public IStorageProvider FindNodeMetadataKey(string keyPath)
		{
			return _Store.FindNodeMetadataKey(keyPath);
		}

		/// <summary>
		/// The bitmap held at path, or null.
		/// </summary>
		public ZZBitmap BitmapItem(string path)
		{
			IStorageProvider item = _Store.FindKey(path);
			return (item == null) ? null : item.Value as ZZBitmap;
		}

		private void _Changed(ClientEventArgs args)
		{
			ClientEventHandler handler = _onChange;
			StorageNodeEventArgs e = (StorageNodeEventArgs)args;
			if (handler != null)
				handler(new StorageNodeEventArgs(this, e.EventKey, e.Target));
		}

		private static IStorageNode _Wrap(IStorageProvider sp)
		{
			return (sp == null) ? (IStorageNode)NullStorageNode.Instance : new StorageNode(sp);
		}
	}

	/// <summary>
	/// Stands for a missing node: no value, no children; lookups return itself.
	/// </summary>
	[ScriptExport]
	public sealed class NullStorageNode : IStorageNode
	{
		public static readonly NullStorageNode Instance = new NullStorageNode();

		private NullStorageNode()
		{
		}

		[ScriptExport]
		public object value
		{
			get { return null; }
			set { }
		}

		[ScriptExport] public IStorageNode getNode(string itemKey) { return this; }
		[ScriptExport] public IStorageNode parent { get { return this; } }
		[ScriptExport] public int numChildren { get { return 0; } }
		[ScriptExport] public string[] childrenKeys { get { return new string[0]; } }
		[ScriptExport] public IStorageNode createNode(string itemKey) { return this; }
		[ScriptExport] public void remove() { }

		[ScriptExport]
		public event ClientEventHandler onChange
		{
			add { }
			remove { }
		}
	}
}
