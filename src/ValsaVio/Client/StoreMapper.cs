namespace ValsaVio.Client
{
	/// <summary>
	/// Base of the classes that keep their fields in a store node's metadata.
	/// </summary>
	public class StoreMapper
	{
		protected IStorageProvider _mapping_runtime_sp;

		public StoreMapper(IStorageProvider sp)
		{
			_mapping_runtime_sp = sp;
		}

		/// <summary>
		/// Opens (creating when missing) the node at storePath in the client store.
		/// </summary>
		public StoreMapper(string storePath)
		{
			_mapping_runtime_sp = ClientStore._Root.OpenKey(storePath);
		}

		public IStorageProvider get_root_sp()
		{
			return _mapping_runtime_sp;
		}

		/// <summary>
		/// -1 when the metadata key or its value is missing.
		/// </summary>
		protected int get_metadata_value_as_int(string key)
		{
			IStorageProvider item = (_mapping_runtime_sp == null) ? null : _mapping_runtime_sp.FindNodeMetadataKey(key);
			if (item == null || item.Value == null)
				return -1;
			return Coerce.ToInt(item.Value);
		}

		protected void set_metadata_value_as_int(string key, int value)
		{
			_mapping_runtime_sp.OpenNodeMetadataKey(key).Value = value.ToString();
		}
	}
}
