/*
 * A thin StoreMapper subclass that forwards a provider or path to its base and holds the tile-list
 * path constant.
 */
namespace ValsaVio.Client {
public class TileMapper : StoreMapper {

    public static readonly string STORE_TILELIST = "/user/tilelist";

    public TileMapper(IStorageProvider sp) : base(sp) {
    }

    public TileMapper(string path) : base(path) {
    }
}
}
