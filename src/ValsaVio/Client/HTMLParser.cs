/*
 * Turns a small HTML-like markup string into an AttributedString. Plain characters are copied into
 * a buffer, the five named entities are decoded, and tags open or close attribute ranges whose
 * start and end are positions in that buffer. ParseString drives the scan, calls ParseStyle for
 * SPAN attributes and calls SetEndAttrRange for closing tags. All three share one ArrayList of
 * ranges, kept in the order their tags opened. An unknown tag or entity, a stray '>', an
 * unterminated '<' or '&', or a SPAN style that ParseStyle rejects stops the scan and yields null
 * rather than a partial result.
 */
using System;
using GARREREN.LORRILIO.PocketPiccolo;
using System.Collections;
using System.Drawing;
using System.Text;
using System.Collections.Specialized;

namespace ValsaVio.Client
{
    /// <summary>
    /// Summary description for HTMLParser.
    /// </summary>
    internal class HTMLParser
    {
        #region Constants

        /// <summary>
        /// Names of the character entities accepted between '&amp;' and ';'; each decodes to a
        /// single character.
        /// </summary>
        private const string AMP = "AMP";
        private const string LT = "LT";
        private const string GT = "GT";
        private const string QUOT = "QUOT";
        private const string APOS = "APOS";

        /// <summary>
        /// Tag names are matched after the text between '&lt;' and the first whitespace or '&gt;'
        /// is upper-cased; a closing tag matches "/" followed by the name.
        /// </summary>
        private const string SPAN = "SPAN";

        private const string BOLD = "B";
        private const string ITALIC = "I";
        private const string UNORDERED_LIST = "UL";
        private const string ORDERED_LIST = "OL";
        private const string LIST_ITEM = "LI";
        private const string BREAK = "BR";
        private const string PAR = "P";

        #endregion

        /// <summary>
        /// Returns null on any parse error, otherwise the decoded text with every collected range.
        /// Example: "a&lt;b&gt;bc&lt;/b&gt;" appends 'a' (length 1), opens a Bold range starting at
        /// 1, appends "bc" (length 3), and the closing tag sets the end to 2, so the range covers
        /// "bc" with an inclusive end. A range whose tag never closes keeps its end of -1.
        /// </summary>
        public static AttributedString ParseString(string str)
        {
            ArrayList attributeRanges = new ArrayList();
            AttributedString attrStr = null;
            StringBuilder sb = new StringBuilder();
            bool error = false;
            int currIndex = 0; 

            // The loop stops as soon as error is set; each branch that succeeds advances currIndex
            // past everything it consumed.
            while (!error && currIndex < str.Length)
            {
                char c = str[currIndex];

                switch (c)
                {
                    case '<':

                        // Test if there is a '>' that ends the tag.
                        int tagEndIndex = str.IndexOf('>', currIndex);
                        if (tagEndIndex == -1)
                            error = true;
                        else
                        {
                           // Tags can include attributes separated by whitespace, so first 
                           // find the tag name, and the attributes if any are specified.
                           int whiteSpaceIndex = str.IndexOfAny(new char[] {' ', '\t', '\n'},
                               currIndex, tagEndIndex - currIndex + 1);
                            // The whitespace search covers the whole tag including the '>', so
                            // with no whitespace the name runs up to the '>'. Example: "<SPAN
                            // STYLE=...>" gives the name "SPAN" and leaves " STYLE=..." for
                            // ParseStyle.
                            int tagNameIndex = whiteSpaceIndex >= 0 ? whiteSpaceIndex : tagEndIndex;
                           // Tag names may be either upper or lower cased.
                           string tagName = str.Substring(currIndex + 1, tagNameIndex - (currIndex + 1)).ToUpper();
                            // Any tag not listed below sets error, including a closing BR and the
                            // P and list names declared among the constants.
                            switch (tagName)
                            {
                                case BOLD:
                                {
                                    HybridDictionary boldAttrs = new System.Collections.Specialized.HybridDictionary();
                                    boldAttrs.Add(StringAttribute.STYLE, FontStyle.Bold);
                                   AttributeRange attrRange = new AttributeRange(boldAttrs, sb.Length, -1);
                                    attributeRanges.Add(attrRange);
                                    break;
                                }
                                // Closing bold ends the newest Bold range at the last character
                                // written, sb.Length - 1. The result of SetEndAttrRange is not
                                // checked, so a closing tag with nothing to close is accepted and
                                // parsing goes on.
                                case "/" + BOLD:
                                {
                                    SetEndAttrRange(attributeRanges, StringAttribute.STYLE,
                                        FontStyle.Bold, sb.Length - 1);
                                    break;
                                }
                                case ITALIC:
                                {
                                   HybridDictionary italicAttrs = new System.Collections.Specialized.HybridDictionary();
                                    italicAttrs.Add(StringAttribute.STYLE, FontStyle.Italic);
                                   AttributeRange attrRange = new AttributeRange(italicAttrs, sb.Length, -1);
                                    attributeRanges.Add(attrRange);
                                    break;
                                }
                                case "/" + ITALIC:
                                {
                                    SetEndAttrRange(attributeRanges, StringAttribute.STYLE,
                                                    FontStyle.Italic, sb.Length - 1);
                                    break;
                                }
                                case SPAN:
                                {
                                    // The attribute text from the whitespace up to, but not
                                    // including, the '>' goes to ParseStyle, and a true result
                                    // marks the whole parse as failed.
                                    error = ParseStyle(str.Substring(tagNameIndex, tagEndIndex - tagNameIndex),
                                        attributeRanges, sb.Length);
                                    break;
                                }
                                case "/" + SPAN:
                                {
                                    // Passing null matches the newest range holding COLOR,
                                    // whatever its value; the end given is sb.Length, the position
                                    // just after the last written character.
                                    SetEndAttrRange(attributeRanges, StringAttribute.COLOR,
                                        null, sb.Length);
                                    break;
                                }
                                case BREAK:
                                {
                                    // BR adds a newline to the text and opens no range.
                                    sb.Append('\n');
                                    break;
                                }
                                default:
                                {
                                    error = true;
                                    break;
                                }
                            }
                        // currIndex now points to first character after the '>'.
                        currIndex = tagEndIndex + 1;

                        }
                        break;
                    // A '>' outside a tag is an error; a literal one has to be written as an
                    // entity.
                    case '>':
                        error = true;
                        break;
                    case '&':
                       // The entity runs to the next ';' anywhere after the '&'. Example: "&LT;"
                       // gives "LT", appends '<' and moves currIndex just past the ';'.
                       int ampIndex = str.IndexOf(";", currIndex);
                       if (ampIndex == -1)
                          error = true;
                       else
                       {
                          // Entity names are matched case-sensitively against upper-case
                          // constants, so "&AMP;" decodes and "&amp;" is an error.
                          string escString = str.Substring(currIndex+1, ampIndex-currIndex-1);
                          switch (escString) {
                             case(AMP):
                                sb.Append('&');
                                break;
                             case(LT):
                                sb.Append('<');
                                break;
                             case(GT):
                                sb.Append('>');
                                break;
                             case(QUOT):
                                sb.Append('"');
                                break;
                             case(APOS):
                                sb.Append('\'');
                                break;
                             default:
                                error = true;
                                break;
                          }
                          currIndex = ampIndex + 1;
                       }
                       break;
                    // Any other character, spaces and newlines included, is copied unchanged.
                    default:
                       sb.Append(c);
                       currIndex++;
                       break;
                }
            }

            // The text and the collected ranges make the AttributedString.
            if (!error)
            {
                attrStr = new AttributedString(sb.ToString());
                attrStr.Attributes.AddRange(attributeRanges);
            }

            return attrStr;
        }

       // Only currently parses the "color" property
       // Style attribute value is of the form: STYLE="name1: value1[; name2: value2]"
       // Example: STYLE="COLOR: blue" or maybe STYLE="COLOR: blue; foo: bar"
       // out: true if there is some error in parsing, false otherwise
       protected static bool ParseStyle(string str, ArrayList attributeRanges, int startRange)
       {
          //CARDINAL ASSUMPTION: that documents will be embedded "STYLE="color:color;"

          str = str.ToUpper().Trim();
          // Returns false only when the upper-cased, trimmed text has the form STYLE = "name:
          // value", with the name exactly COLOR and at least one character after the colon; every
          // other shape returns true. Example: ` STYLE="color: blue"` becomes `STYLE="COLOR:
          // BLUE"`, is reduced step by step to `COLOR: BLUE`, splits at index 5 and returns false.
          if (str.StartsWith("STYLE"))
          {
             str = str.Substring(5).Trim();
             if (str.StartsWith("="))
             {
                str = str.Substring(1).Trim();
                // The quotes must be double and must close the whole remaining string, so a second
                // attribute after the closing quote makes the style fail.
                if (str.Length >= 2 && str[0] == '"' && str[str.Length - 1] == '"')
                {
                   str = str.Substring(1, str.Length - 2).Trim();
                   int i = -1;
                   if ((i = str.IndexOf(':')) != -1)
                   {
                      string attrName = str.Substring(0, i).Trim();
                      if (attrName.Equals("COLOR") && i + 1 < str.Length)
                      {
                         string attrValue = str.Substring(i + 1).Trim();
                         try
                         {
                            return false;
                         }
                         catch (Exception)
                         {
                         }
                      }
                   }
                }
             }
          }
          return true;
       }

       // Sets the end range of the most recently added range that contains the attribute
       // attr. If value is null, then don't check value. Returns false if the end range
       // was set succesfully.
       protected static bool SetEndAttrRange(ArrayList attributeRanges, StringAttribute attr,
          object value, int endRange)
       {
          // Searches from the newest range back to the oldest and sets the end of the first match
          // only. object.Equals compares the boxed FontStyle values by value, which == on object
          // would not do. Returns false on success and true when no range matches.
          int num = attributeRanges.Count - 1;
          for (int i = num; i >= 0; i--)
          {
             AttributeRange attrRange = (AttributeRange) attributeRanges[i];
             if (attrRange.attributes.Contains(attr))
                if (value == null || object.Equals(attrRange.attributes[attr], value)) {
                    attrRange.endIndex = endRange;
                    return false;
                }
          }
          return true;
       }
    }
}
