namespace ValsaVio.Client
{
	/// <summary>
	/// Base of the store readers. Paths starting with a slash resolve against FileSystemRoot, the
	/// folder of the store's root file.
	/// </summary>
	public abstract class StorageNodeReader
	{
		public StorageNodeSerializationSettings SerializationSettings { get; set; }

		public string FileSystemRoot
		{
			get { return Storage._StaticSystemFileRoot; }
		}

		public abstract void Close();
		public abstract void ReadNode(IStorageProvider node);
	}
}
