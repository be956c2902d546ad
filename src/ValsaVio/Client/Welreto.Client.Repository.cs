#pragma warning disable 1591

namespace ValsaVio.Client
{
	using System;
	using System.Security;
	using System.Security.Permissions;
	using System.Resources;
	using System.Collections;
	using System.Diagnostics;
	using System.Drawing.Imaging;
	using System.Drawing.Drawing2D;
	using System.Windows.Forms;
	using System.Xml.Serialization;
	using System.ComponentModel.Design;

	/// <summary>
	/// defines how StorageNodeEventHandler delegates are added to a Storage Node
	/// </summary>
	public enum StorageNodeEventKey : int
	{
		/// <summary>
		/// Keys come in Pre/Post pairs. Each even value is a Pre event and the next odd value is
		/// its Post, so 2n and 2n+1 belong to one action.
		/// </summary>
		OnPreCreateEventKey = 0,
		OnPostCreateEventKey = 1,
		OnPreDeleteEventKey = 2,
		OnPostDeleteEventKey = 3,
		OnPreGetEventKey = 4,
		OnPostGetEventKey = 5,
		OnPreOpenEventKey = 6,
		OnPostOpenEventKey = 7,
		OnPreSetEventKey = 8,
		OnPostSetEventKey = 9
	}

	/// <summary>
	/// Peforms an action in response to an ClientEventArgs event
	/// </summary>
	public delegate void StorageNodeEventHandler(IStorageProvider item);

	/// <summary>
	/// For delegates that take no parameters
	/// </summary>
	public delegate void TriggerEventHandler();

	/// <summary>
	/// for Storage Provider event dispatcher Policy methods.
	/// </summary>
	public delegate bool StorageNodePolicyHandler(IStorageProvider item, StorageNodeEventArgs e);

	/// <summary>
	/// Event handler with no reference to the calling object instance
	/// </summary>
	public delegate void StorageProviderEventHandler(IStorageProvider item);
	
	/// <summary>
	/// used for pre- AND post- Storage Node events
	/// </summary>
	public delegate void JScriptEventHandler(object sender, object eventArgs);

	/// <summary>
	///	The storage provider interface.
	/// </summary>
	public interface IStorageProvider : ICloneable, IEnumerable
	{
		#region Properties

		string Name
		{
			get;
			set;
		}

		/// <summary>
		/// Address (Hypertext) of Node 
		/// </summary>
		string Address
		{
			get;
		}

		/// <summary>
		/// Parent of this Node.
		/// </summary>
		IStorageProvider Parent
		{
			get;
		}

		bool HasChildren
		{
			get;
		}

		/// <summary>
		/// The node value.
		/// </summary>
		object Value
		{
			get;
			set;
		}

		/// <summary>
		/// Content-type hint
		/// </summary>
		string Type
		{
			get;
			set;
		}

		object this[string itemKey] {get; set;}
		#endregion

		#region Members

		/// <summary>
		/// Get the item keys below this node.
		/// </summary>
		/// <returns>An array of item keys.</returns>
		string[] GetSubItemKeys();

		int SubItemCount
		{
			get;
		}

		ArrayList GetItems(string itemQuery);

		/// <summary>
		/// Attach this node to a new parent
		/// </summary>
		IStorageProvider AttachTo(IStorageProvider parent);

		IStorageProvider FindKey(string itemKey);

		/// <summary>
		/// Open a child item in the node.
		/// </summary>
		/// <param name="itemKey">The key of the child.</param>
		IStorageProvider OpenKey(string itemKey);
		
		/// <summary>
		/// Create the sub node (child) with the specified name.
		/// </summary>
		void CreateKey(string itemKey, IStorageProvider node);

		void RenameKey(string itemKey, string path);
		void Rename(string path);
		void DeleteKey(string itemKey);
		void Delete();

		void Copy(IStorageProvider dest, bool copyValues);

		#region event-related
		event ClientEventHandler OnChangeEvent;
		
		void AttachDelegate(StorageNodeEventKey key, DelegateWrapper d);
		void DetachDelegate(StorageNodeEventKey key, DelegateWrapper d);

		IStorageProvider FindNodeMetadata();
		IStorageProvider FindNodeMetadataKey(string keyPath);
		IStorageProvider OpenNodeMetadata();
		IStorageProvider OpenNodeMetadataKey(string keyPath);

		StorageProviderReference GetNonVolatileReference();

		#endregion
		#region Serialization members
		string ToXml();
		#endregion
		#endregion
	}

	#region class NonEventingStorageNode
	public interface NonEventingStorageNode
	{
		object _Value {get; set;}
	}
	#endregion
	#region enum StorageNodeSerializationSettings
	/// <summary>
	/// Values are single bits that combine with |. The value 8 is not assigned, so 4 is followed by
	/// 16.
	/// </summary>
	[FlagsAttribute()]
	public enum StorageNodeSerializationSettings
	{
		None = 0,
		SerializeLinkedFiles = 1,
		UseStorageHints = 2,
		ProvideTypeHints = 4,
		/// <summary>
		/// Include the actions involved with adding delegates and event listeners in the serialization stream
		/// </summary>
		SerializeDelegates = 16,
		/// <summary>
		/// Include the actions involved with dispatching events in the serialization stream
		/// </summary>
		SerializeDispatcher = 32,
		SerializeMetadata = 64,
		/// <summary>
		/// SerializeNodeTypeNames and SerializeReferencedFileData belong to no group below,
		/// including All (1|2|4|16|32|64 = 119). They are set only by naming them.
		/// </summary>
		SerializeNodeTypeNames = 128,
		SerializeReferencedFileData = 256,
		Recursive = 512,
		Metadata = 1024,
		OverwriteExisting = 2048,
		HiddenData = 4096,
		ReadOnlyData = 8192,

		// Groups
		All = StorageNodeSerializationSettings.SerializeLinkedFiles |
			StorageNodeSerializationSettings.UseStorageHints |
			StorageNodeSerializationSettings.ProvideTypeHints |
			StorageNodeSerializationSettings.SerializeDelegates |
			StorageNodeSerializationSettings.SerializeDispatcher |
			StorageNodeSerializationSettings.SerializeMetadata,

		/// <summary>
		/// Unlike All, this group leaves out SerializeLinkedFiles and UseStorageHints, giving
		/// 4|16|32|64 = 116.
		/// </summary>
		ToString = StorageNodeSerializationSettings.ProvideTypeHints |
			StorageNodeSerializationSettings.SerializeDelegates |
			StorageNodeSerializationSettings.SerializeDispatcher |
			StorageNodeSerializationSettings.SerializeMetadata,

		/// <summary>
		/// ComManager is an alias with the same value as ToString, so changing ToString also
		/// changes ComManager.
		/// </summary>
		ComManager = StorageNodeSerializationSettings.ToString,

		/// <summary>
		/// These are the same bits as ToString (116), but written out separately, so editing one
		/// group does not update the other.
		/// </summary>
		Debug = StorageNodeSerializationSettings.ProvideTypeHints |
			StorageNodeSerializationSettings.SerializeDelegates |
			StorageNodeSerializationSettings.SerializeDispatcher |
			StorageNodeSerializationSettings.SerializeMetadata,

		/// <summary>
		/// All and the reading flags; the two file-data flags above stay out.
		/// </summary>
		AllFlags = StorageNodeSerializationSettings.All |
			StorageNodeSerializationSettings.Recursive |
			StorageNodeSerializationSettings.Metadata |
			StorageNodeSerializationSettings.OverwriteExisting |
			StorageNodeSerializationSettings.HiddenData |
			StorageNodeSerializationSettings.ReadOnlyData,

		/// <summary>
		/// Data sets that come from the network: no linked files.
		/// </summary>
		clientSecondLevelDataSet = StorageNodeSerializationSettings.Recursive |
			StorageNodeSerializationSettings.Metadata |
			StorageNodeSerializationSettings.OverwriteExisting
	};
	public delegate bool StorageNodeSerializationFilter(IStorageProvider node, StorageNodeSerializationSettings settings);
	#endregion



}
