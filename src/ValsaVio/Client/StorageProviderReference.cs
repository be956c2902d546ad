/*
 * Wraps one store node and passes each property, tree operation, event subscription and metadata
 * lookup straight to it, so a holder sees the node's current state through a single object. Of its
 * members only GetNonVolatileReference answers without the node, returning the wrapper itself.
 */
namespace ValsaVio.Client
{
	using System;
	using System.Collections;

	/// <summary>
	/// Long-lived handle on a store node: one per node (see Metabase.GetNonVolatileReference), so
	/// holders may lock on it. Every member goes to the node in _Store.
	/// </summary>
	public class StorageProviderReference : IStorageProvider, NonEventingStorageNode
	{
		/// <summary>
		/// The node behind every call. It is neither readonly nor private, so code in the same
		/// assembly can read it or point this reference at another node.
		/// </summary>
		internal IStorageProvider _Store;

		public StorageProviderReference(IStorageProvider store)
		{
			_Store = store;
		}

		public string Name { get { return _Store.Name; } set { _Store.Name = value; } }
		public string Address { get { return _Store.Address; } }
		public IStorageProvider Parent { get { return _Store.Parent; } }
		public bool HasChildren { get { return _Store.HasChildren; } }
		public object Value { get { return _Store.Value; } set { _Store.Value = value; } }
		public string Type { get { return _Store.Type; } set { _Store.Type = value; } }
		public object this[string itemKey] { get { return _Store[itemKey]; } set { _Store[itemKey] = value; } }
		/// <summary>
		/// Goes through the node's NonEventingStorageNode face rather than Value; a wrapped node
		/// lacking that interface makes the cast throw InvalidCastException.
		/// </summary>
		public object _Value { get { return ((NonEventingStorageNode)_Store)._Value; } set { ((NonEventingStorageNode)_Store)._Value = value; } }

		public string[] GetSubItemKeys() { return _Store.GetSubItemKeys(); }
		public int SubItemCount { get { return _Store.SubItemCount; } }
		public ArrayList GetItems(string itemQuery) { return _Store.GetItems(itemQuery); }
		public IStorageProvider AttachTo(IStorageProvider parent) { return _Store.AttachTo(parent); }
		public IStorageProvider FindKey(string itemKey) { return _Store.FindKey(itemKey); }
		public IStorageProvider OpenKey(string itemKey) { return _Store.OpenKey(itemKey); }
		public void CreateKey(string itemKey, IStorageProvider node) { _Store.CreateKey(itemKey, node); }
		public void RenameKey(string itemKey, string path) { _Store.RenameKey(itemKey, path); }
		public void Rename(string path) { _Store.Rename(path); }
		public void DeleteKey(string itemKey) { _Store.DeleteKey(itemKey); }
		public void Delete() { _Store.Delete(); }
		public void Copy(IStorageProvider dest, bool copyValues) { _Store.Copy(dest, copyValues); }

		/// <summary>
		/// Handlers are added to and removed from the wrapped node's own event, so the reference
		/// keeps no handler list of its own.
		/// </summary>
		public event ClientEventHandler OnChangeEvent
		{
			add { _Store.OnChangeEvent += value; }
			remove { _Store.OnChangeEvent -= value; }
		}
		public void AttachDelegate(StorageNodeEventKey key, DelegateWrapper d) { _Store.AttachDelegate(key, d); }
		public void DetachDelegate(StorageNodeEventKey key, DelegateWrapper d) { _Store.DetachDelegate(key, d); }

		public IStorageProvider FindNodeMetadata() { return _Store.FindNodeMetadata(); }
		public IStorageProvider FindNodeMetadataKey(string keyPath) { return _Store.FindNodeMetadataKey(keyPath); }
		public IStorageProvider OpenNodeMetadata() { return _Store.OpenNodeMetadata(); }
		public IStorageProvider OpenNodeMetadataKey(string keyPath) { return _Store.OpenNodeMetadataKey(keyPath); }
		/// <summary>
		/// Returns this wrapper rather than a new one, so StorageNode's constructor, which calls
		/// this, reuses a reference it is handed instead of nesting wrappers.
		/// </summary>
		public StorageProviderReference GetNonVolatileReference() { return this; }

		public string ToXml() { return _Store.ToXml(); }
		/// <summary>
		/// Yields the wrapped node's clone, not a new reference.
		/// </summary>
		public object Clone() { return _Store.Clone(); }
		public IEnumerator GetEnumerator() { return _Store.GetEnumerator(); }
	}
}
