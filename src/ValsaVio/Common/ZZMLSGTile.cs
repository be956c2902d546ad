/*
 * Tile record: a type string, search-engine strings, button7Text and a canvas list that starts
 * empty.
 */
using System.Collections;
using ValsaVio.Diagnostics;

namespace ValsaVio.Common
{
  public class ZZMLSGTile
  {
    public string TileType;
    public string SearchEngineName, SearchEngineURL, SearchExtraTerms;
    public string button7Text;
    public ArrayList Canvases;
    
    public ZZMLSGTile()
      : base()
    {
      Canvases = new ArrayList();
    }
  }
}
