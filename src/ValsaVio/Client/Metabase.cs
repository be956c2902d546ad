/*
 * Holds one node of a tree that maps lower-cased keys to child nodes in insertion order, each with
 * a value, a type and an optional event dispatcher. Path lookup, creation and wildcard search go
 * through _Find and _Collect, which take the path one part at a time with PathUtil.Split.
 * Attaching, renaming and deleting go through _Detach and AttachTo. Each node's _children
 * dictionary is its lock, for both its children and its dispatcher, and most changes report the
 * node they affect to StoreFlusher.DirtyNode.
 */
namespace ValsaVio.Client
{
	using System;
	using System.Collections;
	using System.Collections.Specialized;
	using System.Text.RegularExpressions;
	using System.Xml;
	using ValsaVio.Common;

	/// <summary>
	/// A node of the in-memory store tree. Keys are paths: "a/b" from this node, "/a/b" from the
	/// tree root, "." and ".." as in file paths; keys are kept lower case (Util.PrepareKeyPath).
	/// The child "metadata" holds the node's attributes. Setting Value raises the OnPreSet policy and
	/// OnPostSet events and marks the node for StoreFlusher; _Value sets it quietly.
	/// </summary>
	public class Metabase : IStorageProvider, NonEventingStorageNode
	{
		private string _name;
		private Metabase _parent;
		private object _value;
		private string _type;
		/// <summary>
		/// OrderedDictionary keeps children in the order they were added, so GetSubItemKeys returns
		/// keys in that order.
		/// </summary>
		private readonly OrderedDictionary _children = new OrderedDictionary();
		/// <summary>
		/// Null until a delegate is attached, or until the node is created under a parent whose
		/// dispatcher has inheritable events.
		/// </summary>
		private EventDispatcher _dispatcher;
		/// <summary>
		/// Created on the first call to GetNonVolatileReference and returned on every later call.
		/// </summary>
		private StorageProviderReference _reference;

		public Metabase(string rootName)
		{
			_name = rootName;
		}

		#region Properties
		public string Name
		{
			get { return _name; }
			set { Rename(value); }
		}

		public string Address
		{
			get
			{
				if (_parent == null)
					return "/";
				// Trimming stops the root's "/" from doubling: a child "a" of the root gives "/a",
				// and its child "b" gives "/a/b".
				return _parent.Address.TrimEnd('/') + "/" + _name;
			}
		}

		public IStorageProvider Parent
		{
			get { return _parent; }
		}

		public bool HasChildren
		{
			get { return SubItemCount > 0; }
		}

		public object Value
		{
			get { return _value; }
			set
			{
				// A first-chance policy, then this node's own policies, can veto the set. A veto
				// leaves the value unchanged and raises no post-set event.
				if (!EventDispatcher.InvokeFirstChancePolicyDelegates(this, StorageNodeEventKey.OnPreSetEventKey, value))
					return;
				if (_dispatcher != null && !_dispatcher.InvokePolicyDelegates(this, StorageNodeEventKey.OnPreSetEventKey, value))
					return;

				// The value is stored and marked dirty before the post-set delegates run, so
				// handlers read the new value.
				_value = value;
				StoreFlusher.DirtyNode(this);

				EventDispatcher.InvokeFirstChanceDelegates(this, StorageNodeEventKey.OnPostSetEventKey, value);
				if (_dispatcher != null)
					_dispatcher.InvokeDelegates(this, StorageNodeEventKey.OnPostSetEventKey, value);
			}
		}

		public object _Value
		{
			get { return _value; }
			set { _value = value; }
		}

		public string Type
		{
			get { return _type; }
			set { _type = value; StoreFlusher.DirtyNode(this); }
		}

		public object this[string itemKey]
		{
			get
			{
				IStorageProvider item = FindKey(itemKey);
				return (item == null) ? null : item.Value;
			}
			// The setter creates any missing nodes along the path. The getter returns null for a
			// missing node and for a node whose value is null alike.
			set { OpenKey(itemKey).Value = value; }
		}
		#endregion

		#region Tree
		public string[] GetSubItemKeys()
		{
			lock (_children)
			{
				string[] keys = new string[_children.Count];
				_children.Keys.CopyTo(keys, 0);
				return keys;
			}
		}

		public int SubItemCount
		{
			get { lock (_children) return _children.Count; }
		}

		/// <summary>
		/// Nodes matching a path whose parts may hold '*' and '?', e.g. "tiles/*". Wildcards don't
		/// match the metadata child.
		/// </summary>
		public ArrayList GetItems(string itemQuery)
		{
			ArrayList result = new ArrayList();
			string path = Util.PrepareKeyPath(itemQuery);
			// A leading slash starts the search at the tree root.
			_Collect(itemQuery.StartsWith("/") ? _Root : this, path.TrimStart('/'), result);
			return result;
		}

		private static void _Collect(Metabase node, string path, ArrayList result)
		{
			string rest;
			string part = PathUtil.Split(path, out rest);
			if (part.IndexOf('*') == -1 && part.IndexOf('?') == -1)
			{
				// A part without wildcards is looked up directly and never creates nodes.
				Metabase child = node._Find(part, false);
				if (child != null)
					_Add(child, rest, result);
				return;
			}
			// Turns the part into an anchored, case-sensitive regex: "t?le*" becomes ^t.le.*$,
			// which matches "tile" and "tiles" but not "atile".
			Regex pattern = new Regex("^" + Regex.Escape(part).Replace(@"\*", ".*").Replace(@"\?", ".") + "$");
			foreach (string key in node.GetSubItemKeys())
			{
				if (key != Storage._METADATA_KEY_ && pattern.IsMatch(key))
					_Add(node._Child(key), rest, result);
			}
		}

		private static void _Add(Metabase node, string rest, ArrayList result)
		{
			if (node == null)
				return;
			if (rest == null || rest.Length == 0)
				result.Add(node);
			else
				_Collect(node, rest, result);
		}

		public IStorageProvider AttachTo(IStorageProvider parent)
		{
			Metabase newParent = _Raw(parent);
			// Leaves the old parent first. Assigning by name then overwrites any child of
			// newParent that has the same name.
			_Detach();
			lock (newParent._children)
			{
				newParent._children[_name] = this;
				_parent = newParent;
			}
			StoreFlusher.DirtyNode(this);
			return this;
		}

		public IStorageProvider FindKey(string itemKey)
		{
			return _Find(itemKey, false);
		}

		public IStorageProvider OpenKey(string itemKey)
		{
			return _Find(itemKey, true);
		}

		public void CreateKey(string itemKey, IStorageProvider node)
		{
			string path = Util.PrepareKeyPath(itemKey);
			int slash = path.LastIndexOf('/');
			// The parent chain is created first and the last part becomes the node's name: "a/b/c"
			// attaches the node as "c" under a/b.
			Metabase parent = (slash == -1) ? this : _Find(path.Substring(0, slash + 1), true);
			Metabase child = _Raw(node);
			child._Detach();
			child._name = path.Substring(slash + 1);
			child.AttachTo(parent);
		}

		public void RenameKey(string itemKey, string path)
		{
			IStorageProvider item = FindKey(itemKey);
			if (item != null)
				item.Rename(path);
		}

		public void Rename(string path)
		{
			string name = Util.PrepareKeyPath(path);
			Metabase parent = _parent;
			if (parent == null)
			{
				// The root has no parent dictionary to re-key, so it takes the name exactly as
				// given, without PrepareKeyPath.
				_name = path;
				return;
			}
			// Detaching must come before the rename, because _Detach removes the entry under the
			// current _name.
			_Detach();
			_name = name;
			AttachTo(parent);
		}

		public void DeleteKey(string itemKey)
		{
			IStorageProvider item = FindKey(itemKey);
			if (item != null)
				item.Delete();
		}

		/// <summary>
		/// Takes the node out of the tree; the root only loses its children and value.
		/// </summary>
		public void Delete()
		{
			Metabase parent = _parent;
			if (parent == null)
			{
				lock (_children) _children.Clear();
				_value = null;
				StoreFlusher.DirtyNode(this);
				return;
			}
			_Detach();
			// The parent is marked dirty, since the node itself is no longer in the tree.
			StoreFlusher.DirtyNode(parent);
		}

		public void Copy(IStorageProvider dest, bool copyValues)
		{
			// Type is always copied, values only when copyValues is set. Setting dest.Value goes
			// through dest's policies and events. OpenKey reuses existing dest children, so they
			// are merged, not cleared.
			dest.Type = _type;
			if (copyValues)
				dest.Value = _value;
			foreach (string key in GetSubItemKeys())
			{
				Metabase child = _Child(key);
				if (child != null)
					child.Copy(dest.OpenKey(key), copyValues);
			}
		}

		private Metabase _Root
		{
			get
			{
				Metabase node = this;
				while (node._parent != null)
					node = node._parent;
				return node;
			}
		}

		private Metabase _Child(string key)
		{
			lock (_children) return _children[key] as Metabase;
		}

		/// <summary>
		/// Walks the path part by part, creating missing nodes when create is set; else null.
		/// </summary>
		private Metabase _Find(string itemKey, bool create)
		{
			Metabase node = this;
			string path = Util.PrepareKeyPath(itemKey);
			// A slash at the start of either the prepared or the raw key makes the walk start at
			// the root.
			if (path.StartsWith("/") || itemKey.StartsWith("/"))
			{
				node = _Root;
				path = path.TrimStart('/');
			}
			while (path != null && path.Length > 0)
			{
				string key = PathUtil.Split(path, out path);
				if (key.Length == 0 || key == ".")
					continue;
				if (key == "..")
				{
					// ".." at the root stays at the root instead of failing.
					if (node._parent != null)
						node = node._parent;
					continue;
				}
				Metabase child;
				bool created = false;
				// The lookup and the creation happen under the parent's lock, so two threads
				// opening the same key get the same node.
				lock (node._children)
				{
					child = node._children[key] as Metabase;
					if (child == null)
					{
						if (!create)
							return null;
						child = new Metabase(key);
						child._parent = node;
						if (node._dispatcher != null && node._dispatcher.HasInheritableEvents)
							child._dispatcher = node._dispatcher.ShallowCopy();
						node._children[key] = child;
						created = true;
					}
				}
				// DirtyNode runs after the lock is released.
				if (created)
					StoreFlusher.DirtyNode(child);
				node = child;
			}
			return node;
		}

		private void _Detach()
		{
			Metabase parent = _parent;
			if (parent == null)
				return;
			lock (parent._children)
			{
				// The entry is removed only if it still points at this node, so another node
				// attached under the same name stays.
				if (parent._children[_name] == this)
					parent._children.Remove(_name);
			}
			_parent = null;
		}

		private static Metabase _Raw(IStorageProvider node)
		{
			StorageProviderReference reference = node as StorageProviderReference;
			// A reference is unwrapped to the node it wraps; any other provider type that is not a
			// Metabase fails the cast.
			return (Metabase)((reference != null) ? reference._Store : node);
		}
		#endregion

		#region Events
		public event ClientEventHandler OnChangeEvent
		{
			// Handlers become post-set delegates, so they fire after each Value set that passes
			// the policies, but never on _Value sets.
			add { AttachDelegate(StorageNodeEventKey.OnPostSetEventKey, new EventDelegateWrapper(value)); }
			remove { DetachDelegate(StorageNodeEventKey.OnPostSetEventKey, new EventDelegateWrapper(value)); }
		}

		public void AttachDelegate(StorageNodeEventKey key, DelegateWrapper d)
		{
			lock (_children)
			{
				if (_dispatcher == null)
					_dispatcher = new EventDispatcher();
				_dispatcher.AddHandler(key, d);
			}
		}

		public void DetachDelegate(StorageNodeEventKey key, DelegateWrapper d)
		{
			lock (_children)
			{
				if (_dispatcher != null)
					_dispatcher.RemoveHandler(key, d);
			}
		}
		#endregion

		#region Metadata
		public IStorageProvider FindNodeMetadata()
		{
			return FindKey(Storage._METADATA_KEY_);
		}

		public IStorageProvider FindNodeMetadataKey(string keyPath)
		{
			IStorageProvider metadata = FindNodeMetadata();
			return (metadata == null) ? null : metadata.FindKey(keyPath);
		}

		public IStorageProvider OpenNodeMetadata()
		{
			return OpenKey(Storage._METADATA_KEY_);
		}

		public IStorageProvider OpenNodeMetadataKey(string keyPath)
		{
			// Creates the metadata child and the key if either is missing.
			return OpenNodeMetadata().OpenKey(keyPath);
		}

		public StorageProviderReference GetNonVolatileReference()
		{
			lock (_children)
			{
				if (_reference == null)
					_reference = new StorageProviderReference(this);
				return _reference;
			}
		}
		#endregion

		public string ToXml()
		{
			System.IO.StringWriter text = new System.IO.StringWriter();
			XmlStorageNodeWriter writer = new XmlStorageNodeWriter(new XmlTextWriter(text), null, StorageNodeSerializationSettings.ToString);
			writer.WriteNode(this, true);
			writer.Close();
			return text.ToString();
		}

		public object Clone()
		{
			// The clone starts without a parent and gets a deep copy of the type, the value and
			// the children.
			Metabase copy = new Metabase(_name);
			Copy(copy, true);
			return copy;
		}

		public IEnumerator GetEnumerator()
		{
			return new StorageProviderEnumerator(this);
		}
	}
}
