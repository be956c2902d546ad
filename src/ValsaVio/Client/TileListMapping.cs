/*
 * Gives static access to a stored list of tile mappings kept under one storage node, which the
 * static constructor locates once and requires to exist. Readers list that node's sub-keys and
 * wrap each child that can be found in a TileMapping. A lookup by index creates and saves a
 * placeholder when the slot is missing, while a lookup by id scans every child. Deleting a tile
 * saves a placeholder at the same tile number through Add, which discards any save failure.
 */
namespace ValsaVio.Client {
using System;
using System.Collections;
using ValsaVio.Common;

public class TileListMapping {
    public static string STORE_TILELIST = "/user/tilelist";
    private static IStorageProvider _tile_list_sp;

    /// <summary>
    /// Static fields are initialised in textual order, so STORE_TILELIST is already set when this
    /// copy is made; if this line came first, _path would be null.
    /// </summary>
    private readonly static string _path = STORE_TILELIST;
    internal static void set_tile_list_sp(IStorageProvider sp) {
        _tile_list_sp = sp;
    }

	/// <summary>
	/// If this throws, the type cannot be initialised, so every later use of TileListMapping fails
	/// as well.
	/// </summary>
	static TileListMapping() {
        set_tile_list_sp(ClientStore._Root.FindKey(_path));

		if (_tile_list_sp == null) {
            throw new Exception("Failed to find tile list: " + TileMapper.STORE_TILELIST);
        }
        ;
    }

	/// <summary>
	/// Returns an empty array when there is no list node, and skips any child key whose FindKey
	/// returns null.
	/// </summary>
	public static TileMapping[] GetTiles() {
		ArrayList list = new ArrayList();
		if (_tile_list_sp != null) {
			string[] kids = _tile_list_sp.GetSubItemKeys();
            foreach (string key in kids) {
                IStorageProvider sp = _tile_list_sp.FindKey(key);
                if (sp != null) {
                    list.Add(new TileMapping(sp));
                }
                ;
            }
		}
		return ((TileMapping[])(list.ToArray(typeof(TileMapping))));
	}

    /// <summary>
    /// Builds TileMapping objects for every tile only to read their ids, so the ids come out in the
    /// same order as GetTiles.
    /// </summary>
    public static string[] GetTileIds() {
        ArrayList list = new ArrayList();
        TileMapping[] mappings = GetTiles();
        foreach (TileMapping tm in mappings) {
            list.Add(tm.id);
        }
        ;
        return ((string[])(list.ToArray(typeof(string))));
    }

	/// <summary>
	/// Counts raw child keys, so it can exceed GetTiles().Length when a child key cannot be found.
	/// </summary>
	public static int GetCount() {
		return _tile_list_sp.SubItemCount;
	}

	/// <summary>
	/// Keeps the order GetTiles returns; the capacity is sized for the case where every tile
	/// matches.
	/// </summary>
	public static TileMapping[] GetTilesOfType(TileMapping.TileType type) {
		TileMapping[] all_mappings = GetTiles();

		ArrayList list = new ArrayList(all_mappings.Length);

        foreach (TileMapping m in all_mappings) {
            if (m.type == type) {
                list.Add(m);
            }
            ;
        }

		return ((TileMapping[])(list.ToArray(typeof(TileMapping))));
	}

	/// <summary>
	/// A missing slot is filled with a saved "_NoTile" placeholder, so a second call for the same
	/// index finds a stored node. Null comes back only when no list node is set.
	/// </summary>
	public static TileMapping GetTile(int index) {
		String path = TileMapping.generate_xml_node_name(index);

		if (_tile_list_sp != null) {
			IStorageProvider sp = _tile_list_sp.FindKey(path);
			if (sp == null) {
				TileMapping tm = new TileMapping("_NoTile", 0, index, 1, String.Empty);
				tm.Save();
				return tm;
			}
			return new TileMapping(sp);
		}
		return null;
    }

	/// <summary>
	/// Opens and builds every child until the first whose id matches; the cost is linear in list
	/// size, and null means no match.
	/// </summary>
	public static TileMapping GetTile(String tileid) {
		if (_tile_list_sp != null) {
			string[] paths = _tile_list_sp.GetSubItemKeys();
            foreach (string path in paths) {
                IStorageProvider sp = _tile_list_sp.OpenKey(path);
                if (sp != null) {
                    TileMapping tm = new TileMapping(sp);
                    if (tm.id.Equals(tileid)) {
                        return tm;
                    }
                }
            }
            ;
		}
		return null;
	}

    private static void Delete(int num) {
	}

	/// <summary>
	/// The tile number is read before Delete so the placeholder can take the same slot. Any
	/// exception is swallowed, leaving the caller unaware of a partial result.
	/// </summary>
	static void delete(TileMapping t) {
        if (t != null) {
            try {
                int index = t.tilenumber;
                t.Delete();
                Add(new TileMapping("_NoTile", 0, index, 1, String.Empty));
            }
            catch {
            }
        }
	}

	/// <summary>
	/// Persists through the mapping's own Save. Failures are discarded, so callers get no signal
	/// that nothing was written.
	/// </summary>
	public static void Add(TileMapping tile_mapping) {
        try {
            tile_mapping.Save();
        }
        catch (Exception) {
        }
    }
}
}
