/*
 * Container node holding a layout type and a table of layout properties parsed from a
 * semicolon-separated string.
 */
using System.Collections;
using ValsaVio.Diagnostics;

namespace ValsaVio.Common
{
  public class ZZMLSGGroup : ZZMLSGGraphicsObject
  {
    public Hashtable layoutProps;
    public int layoutType;

    public ZZMLSGGroup()
      : base()
    {
      layoutProps = new Hashtable();
    }

    /// <summary>
    /// Two passes: count the non-empty strings, then copy them in order; {"", "a", "", "b"} gives
    /// {"a", "b"}.
    /// </summary>
    static string[] RemoveEmptyStrings(string[] input)
    {
      int count = 0;
      for( int i = 0 ; i < input.Length ; ++i )
        if( input[i].Length > 0 )
          ++count;
      string[] output = new string[count];
      count = 0;
      for( int i = 0 ; i < input.Length ; ++i )
        if( input[i].Length > 0 )
          output[ count++ ] = input[i];
      return output;
    }

    public void SetProps(string props)
    {
      if( props == null )
        return;

      // Properties split on ';' and each on spaces or colons: "align:left; wrap" stores "left"
      // under "align" and true under "wrap"; a later duplicate key wins, a token of only
      // separators is skipped, and three or more parts are only logged.
      char[] propSplitter = new char[] { ';' }, valueSplitter = new char[] { ' ', ':' };
      string[] tokens = RemoveEmptyStrings(props.Split(propSplitter));
      string[] keyValueToken;
      foreach( string token in tokens )
      {
        keyValueToken = RemoveEmptyStrings(token.Split(valueSplitter));
        switch( keyValueToken.Length )
        {
          case 0: continue;
          case 1:  layoutProps[keyValueToken[0]] = true;  continue;
          case 2:  layoutProps[keyValueToken[0]] = keyValueToken[1];  continue;
          default: LOG.INFO( string.Format("Group: unrecognized layoutProp: \"{0}\"", token) );  continue;
        }
      }
    }

  }
}
