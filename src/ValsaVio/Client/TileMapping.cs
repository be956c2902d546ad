using System;
using System.Collections;

using ValsaVio.Diagnostics;

namespace ValsaVio.Client {
	/// <summary>
	/// This object represents a 'Tile' definition content. 
	/// Tile specifications are comprised of tile information on ID, Type, TopRow, Quarter and Path to Source Content.
	/// </summary>
	public class TileMapping : TileMapper {
		// ValsaVio - define constants for state tile ids
		/// <summary>Reserved Tile Identifier for accidental conflicts - reserved keyword used internally by the system for representing no declared tile in the position.</summary>
		public const string TILE_ID_EMPTY_TILE   = "_NoTile";
		public const string TILE_ID_LOADING_TILE = "_LoadingTile";
		public const string TILE_ID_BROKEN_TILE  = "_BrokenTile";
		public const string TILE_ID_REMOVED_TILE = "_RemovedTile";

		// ValsaVio - define xml element names
		public const string STORE_TILE_ID          = "id";
		public const string STORE_TILE_INSTANCE    = "instance";
		public const string STORE_TILE_NUMBER      = "number";
		public const string STORE_TILE_QUARTER     = "quarter";
		public const string STORE_TILE_SOURCEPATH  = "path";
		public const string STORE_TILE_TYPE        = "tiletype";
		public const string STORE_TILE_ZONE        = "zone";
		public const string STORE_TILE_ADCOUNT     = "adcount";

		/// <summary>Represents type of tile as derived from clients input</summary>
		public enum TileType {
			/// <summary>indicates side-by-side tile</summary>
			split        = 0,
			/// <summary>indicates full tiel : provides an option for ad space</summary>
			full         = 1,
			/// <summary>
			/// suggests valsavio to lease out ad space. Tile types with other
			/// specification that have adspace available for default tile type will 
			/// be marked as sub-leased tile : used to map all non-conforming tile specifications into one.
			/// </summary>
			subleased    = 2,
			/// <summary>
			/// This is undesigned type.
			/// </summary>
			unknown			 = 3,
			/// <summary>tile whose ads come from its own ad manifest</summary>
			AdMapsAppTile = 4
		};

		/// <summary>
		/// lookup table to map from type id to string
		/// </summary>
		public static Hashtable TYPES;

		readonly string      _tile_id;
		readonly int         _tile_instance;
		readonly int         _tile_number;
		readonly string      _tile_source_path;
		readonly TileType    _tile_type;

		/// <summary>
		/// Fills one Hashtable with both directions, enum to name and name to enum. Enum and string
		/// keys never compare equal, so the eight entries cannot collide and TYPES[x] serves either
		/// lookup.
		/// </summary>
		static TileMapping ()
		{
			// ValsaVio - build type determination lookup tables
			TYPES = new Hashtable ();
			TYPES.Add (TileType.split, "split");
			TYPES.Add (TileType.full, "full");
			TYPES.Add (TileType.subleased, "subleased");
			TYPES.Add (TileType.unknown, "unknown");
			TYPES.Add (TileType.AdMapsAppTile, "AdMapsAppTile");
			
			TYPES.Add ("split", TileType.split);
			TYPES.Add ("full", TileType.full);
			TYPES.Add ("subleased", TileType.subleased);
			TYPES.Add ("unknown", TileType.unknown);
			TYPES.Add ("AdMapsAppTile", TileType.AdMapsAppTile);
		}

		/// <summary>
		/// Wrapper to help record frequently accesses pathway to store keren.
		/// </summary>
		public TileMapping ( IStorageProvider sp) : base(sp) {
		}

		/// <summary>
		/// Constructs a new instance of Tile Mapping instance
		/// </summary>
		/// <param name="tile_id">Unique name of the tile</param>
		/// <param name="tileNumber">Unique Id of the Tile</param>
		/// <param name="type">type of the Tile</param>
		/// <param name="path">Absolute path to the tile's source material</param>
		public TileMapping ( string tile_id, int tile_instance, int tileNumber, int type, string path):base( TileMapper.STORE_TILELIST + "/" + generate_xml_node_name (tileNumber)) {
			this._tile_id            = tile_id;
			this._tile_instance      = tile_instance;
			this._tile_number        = tileNumber;
			this._tile_type          = (TileType)type;
			this._tile_source_path   = path;
		}

		/// <summary>
		/// The node name comes from the sequence number alone, e.g. 7 gives "tile_7" under the tile
		/// list. Two mappings with the same number therefore address the same stored node.
		/// </summary>
		internal static string generate_xml_node_name ( int tileNumber) {
			return "tile_" + tileNumber;
		}

		public string id { get { return _get_id (); } internal set { _set_id (value); } }
		public int instance { get { return _get_instance (); } }
		public string path { get { return _get_path (); } }
		public TileType type { get { return _get_type (); } set { _set_type (value); } }
		public int tilenumber { get { return _get_tilenumber (); } }
		public int adcount { get { return _get_adcount (); } set { _set_adcount (value); } }

		/// <summary>
		/// Commit changes
		/// </summary>
		public void Save() {
			// Writes every held field to storage in turn. Each setter reads the value back and
			// checks it through CONSTRAINT.REQUIRE, so a store that drops a write is caught at
			// that field.
			this._set_id (this._tile_id);
			this._set_instance (this._tile_instance);
			this.set_number (this._tile_number);
			this._set_type (this._tile_type);
			this._set_path (this._tile_source_path);

		}

		/// <summary>
		/// Mutator method to set new value for the target tile - SEQUENCE NUMBER.
		/// </summary>
		public void set_number ( int number) {
			if (this._mapping_runtime_sp != null) {
				this._mapping_runtime_sp.OpenNodeMetadataKey (STORE_TILE_NUMBER).Value = number.ToString ();
				CONSTRAINT.REQUIRE (this._mapping_runtime_sp.OpenNodeMetadataKey (STORE_TILE_NUMBER).Value.Equals (number.ToString ()), "Failed to set value in : number");
			}
		}

		/// <summary>
		/// Mutator method to set new value for the target tile - SOURCE.
		/// </summary>
		void _set_path ( string tile_src) {
			if (this.get_root_sp () != null)
				if (tile_src == null || tile_src == String.Empty) {
					this.get_root_sp ().OpenNodeMetadataKey (STORE_TILE_SOURCEPATH).Value = "";
					CONSTRAINT.REQUIRE (this.get_root_sp ().OpenNodeMetadataKey (STORE_TILE_SOURCEPATH).Value.Equals (""), "Data not persisted in path");
					} else {
						this.get_root_sp ().OpenNodeMetadataKey (STORE_TILE_SOURCEPATH).Value = tile_src;
						CONSTRAINT.REQUIRE (this.get_root_sp ().OpenNodeMetadataKey (STORE_TILE_SOURCEPATH).Value.Equals (tile_src), "Data not persisted in path");
					}
		}

		/// <summary>
		/// Mutator method to set new value for the target tile - INSTANCE.
		/// </summary>
		void _set_instance ( int tile_instance) {
			if (this.get_root_sp () != null) {
				this.get_root_sp ().OpenNodeMetadataKey (STORE_TILE_INSTANCE).Value = tile_instance.ToString ();
				CONSTRAINT.REQUIRE (this.get_root_sp ().OpenNodeMetadataKey (STORE_TILE_INSTANCE).Value.Equals (tile_instance.ToString ()), "Data not persisted in instance");
			}
		}

		/// <summary>
		/// Mutator method to set new value for the target tile - ID.
		/// </summary>
		internal void _set_id ( string tile_id) {
			if (this.get_root_sp () != null) {
				this.get_root_sp ().OpenNodeMetadataKey (STORE_TILE_ID).Value = tile_id;
				CONSTRAINT.REQUIRE (this.get_root_sp ().OpenNodeMetadataKey (STORE_TILE_ID).Value.Equals (tile_id), "Data not persisted in id");
			}
		}

		/// <summary>
		/// Mutator method to set new value for the target tile - TYPE.
		/// </summary>
		public void _set_type ( TileType tile_type) {
			if (this._mapping_runtime_sp != null) {
				this._mapping_runtime_sp.OpenNodeMetadataKey (STORE_TILE_TYPE).Value = TYPES [tile_type] as string;
				CONSTRAINT.REQUIRE(this._mapping_runtime_sp.OpenNodeMetadataKey (STORE_TILE_TYPE).Value.Equals (TYPES [tile_type]),"Data not persisted in tiletype");
			}
		}

		/// <summary>
		/// Sets the provided information as position of the platter.
		/// Values are taken from param list - These are unconstrained and when being
		/// used in production systems client should liking validate input values
		///	</summary>
		/// <param name="zone">is the 'row' position of the platter, platters being
		/// the larger container for tiles. Row is the x-axes position of the platter</param>
		/// <param name="quarter">is the 'column' position of the platter, platters being
		/// the larger container for tiles.Column is the y-axes position in relation to 
		/// the platter's row index</param>
		public void set_position ( int zone, int quarter) {
			// ValsaVio - these attributes are being deprecated....
			if (this._mapping_runtime_sp != null) {
				// Both values are stored as decimal text. Nothing limits their range.
				this._mapping_runtime_sp.OpenNodeMetadataKey (STORE_TILE_QUARTER).Value = quarter.ToString ();
				this._mapping_runtime_sp.OpenNodeMetadataKey (STORE_TILE_ZONE).Value = zone.ToString ();
				CONSTRAINT.REQUIRE (this._mapping_runtime_sp.OpenNodeMetadataKey (STORE_TILE_QUARTER).Value.Equals (quarter.ToString ()), "Data not persisted in quarter");
				CONSTRAINT.REQUIRE (this._mapping_runtime_sp.OpenNodeMetadataKey (STORE_TILE_ZONE).Value.Equals (zone.ToString ()), "Data not persisted in zone");
			}
		}

		/// <summary>
		/// Never returns null. A missing root or a missing value both give string.Empty, so callers
		/// such as isStateTile can call string methods on the result without a null check.
		/// </summary>
		public string _get_id () {
			// ValsaVio - defensive coding...here is the reason for the madness
			if (this.get_root_sp () == null) return string.Empty;
			else {
				string id = this.get_root_sp ().OpenNodeMetadataKey (STORE_TILE_ID).Value as string;
				if (id == null)
					return string.Empty;
				else
					return id;
			}
		}

		public int _get_instance() {
			// Gives 0 when there is no root or the stored value is not a string. int.Parse still
			// throws on text that is not a number.
			if (this.get_root_sp () == null) return 0;
			else return this.get_root_sp ().OpenNodeMetadataKey (STORE_TILE_INSTANCE).Value is string ? int.Parse ((string)this.get_root_sp ().OpenNodeMetadataKey (STORE_TILE_INSTANCE).Value) : 0;
		}


		/// <summary>
		/// Like _get_id, this returns string.Empty instead of null.
		/// </summary>
		public string _get_path () {
			// ValsaVio - defensive coding...here is the reason for the madness
			if (this.get_root_sp () == null) return string.Empty;
			else {
				string source = this.get_root_sp().OpenNodeMetadataKey (STORE_TILE_SOURCEPATH).Value as string;
				if (source == null)
					return string.Empty;
				else
					return source;
			}
		}

		public TileType _get_type ()
		{
			// ValsaVio - defensive coding : here is the reason for the madness
			if (this._mapping_runtime_sp != null) {
				// A missing value, an unrecognised name, or a key that maps to something other
				// than a TileType all give TileType.unknown, so stored data with a bad type never
				// throws here.
				string type = this._mapping_runtime_sp.OpenNodeMetadataKey (STORE_TILE_TYPE).Value as string;
				if ( type == null) return TileType.unknown;
				if (TYPES.ContainsKey (type)) return TYPES [type] is TileType ? (TileType)TYPES [type] : TileType.unknown;
			}
				
			return TileType.unknown;
		}

		public int get_zone () {
			return this.get_metadata_value_as_int (STORE_TILE_ZONE);
		}

		public int get_quarter () {
			return this.get_metadata_value_as_int (STORE_TILE_QUARTER);
		}

		public int _get_tilenumber () {
			return this.get_metadata_value_as_int (STORE_TILE_NUMBER);
		}

		public int _get_adcount ()
		{
			// ValsaVio - if the value is undefined / haven't been set - create it before assignment as value
			int expected_count = this.get_metadata_value_as_int (STORE_TILE_ADCOUNT);
			// A result of -1 is taken to mean the count was never stored. It is then written back
			// as 0, so this getter can change storage and later reads see 0.
			if (expected_count == -1) {
				expected_count = 0;
				this.set_metadata_value_as_int (STORE_TILE_ADCOUNT, expected_count);
			}
			return expected_count;
		}

		public void _set_adcount (int value) {
			this.set_metadata_value_as_int (
				TileMapping.STORE_TILE_ADCOUNT, 
				value
			);
		}

		/// <summary>
		/// Query mapping information to determine if the it is an internal system tile - the tiles running in support of the tile orchestration 
		/// mechanism itself
		/// </summary>
		/// <remarks>
		/// ValsaVio - intentionally named pythonic here and will be imported as function <br/>
		/// formerly known to I:MappingTools.isStateTile (string tileid)
		/// </remarks>
		public bool isStateTile (string tileid) {
			// These are the reserved ids kept out of user tile ids.
			String[] system_tiles = { 
				TILE_ID_EMPTY_TILE, 
				TILE_ID_LOADING_TILE, 
				TILE_ID_BROKEN_TILE,
				TILE_ID_REMOVED_TILE
			};

			String tile_id = _get_id ();
			foreach (string system_tile_id in system_tiles) {
				// The stored id and the argument match by prefix, so an id such as "_LoadingTile2"
				// also counts as a state tile.
				if (tile_id.StartsWith (system_tile_id) || tileid.StartsWith (system_tile_id)) {
					return true;
				}
			}
			return false;
		}

		public void Delete() {
			// Removes the whole node under this mapping's root, not just single metadata keys.
			this.get_root_sp ().Delete ();
		}
	}
}
