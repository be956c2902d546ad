/*
 * Rebuilds a ZZMLSG scene graph from a big-endian binary stream. Deserialize checks a header, then
 * _DeserializeObject reads a graphcode and fills the matching type field by field. Arrays are
 * decoded inline, while fills, children, canvases, path data and gradient stops are reached
 * through offsets that _DeserializeObjectReference seeks to and back from. _OffsetsInProgress
 * tracks offsets being decoded to catch cycles. _CheckCount bounds each count by the bytes left,
 * so an oversized or negative count throws IOException instead of allocating a huge buffer.
 */
using System.Collections;
using System.Text;
using ValsaVio.Diagnostics;
using System.Drawing;
using System.IO;
using System;

namespace ValsaVio.Common
{
  public class BinaryZZMLDeserializer
  {
    Stream _Stream;
    /// <summary>
    /// Offsets on the current reference chain, keyed by boxed long; cleared at the start of each
    /// Deserialize.
    /// </summary>
    Hashtable _OffsetsInProgress = new Hashtable();

    public BinaryZZMLDeserializer()
    {
    }

    /// <summary>
    /// Wraps the bytes in a MemoryStream, whose Length and Position back the offset and count
    /// checks.
    /// </summary>
    public object Deserialize(byte[] bytes)
    {
      MemoryStream ms = new MemoryStream(bytes);
      object o = Deserialize(ms);
      return o;
    }

    public object Deserialize(Stream s)
    {
      _Stream = s;
      _OffsetsInProgress.Clear();
      // A wrong magic number or version returns null rather than throwing.
      if( _ReadSerializationHeader() )
        return _DeserializeObject();
      else
        return null;
    }

    bool _ReadSerializationHeader()
    {
      // The header is three big-endian shorts; the third is read only to move past it.
      ushort magicIdentifier = (ushort)_ReadShort();
      ushort version = (ushort)_ReadShort();
      ushort reserved = (ushort)_ReadShort();

      if( magicIdentifier != ZZMLConstants.ZZ_MAGIC_IDENTIFIER )
        return false;
      if( version != ZZMLConstants.ZZ_VERSION )
        return false;

      return true;
    }

    object _DeserializeObject()
    {
      ZZMLGraphcode gc = _ReadGraphcode();
      object o = null;

      switch( gc )
      {
        // Tile: five strings, then a count of canvas references; each reference takes four bytes,
        // hence the minimum of 4 passed to _CheckCount.
        case ZZMLGraphcode.Tile:
          ZZMLSGTile t = new ZZMLSGTile();
          t.TileType = _ReadString();
          t.SearchEngineName = _ReadString();
          t.SearchEngineURL = _ReadString();
          t.SearchExtraTerms = _ReadString();
          t.button7Text = _ReadString();
          int count = _CheckCount( _ReadInt(), 4 );
          for( int i = 0 ; i < count ; ++i )
            t.Canvases.Add( _DeserializeObjectReference( _ReadObjectReference() ) );
          o = t;
          break;

        case ZZMLGraphcode.Canvas:
          ZZMLSGCanvas c = new ZZMLSGCanvas();
          _ReadGraphicsObject(c);
          // These overwrite any up= or down= targets that the focus scheme set in
          // _ReadGraphicsObject.
          c.UpFocusID = _ReadString();
          c.DownFocusID = _ReadString();
          c.layoutType = _ReadInt();
          c.SetProps( _ReadString() );
          o = c;
          break;

        case ZZMLGraphcode.Rectangle:
          ZZMLSGRectangle r = new ZZMLSGRectangle();
          _ReadGraphicsObject(r);
          r.Pen = _ReadColor();
          o = r;
          break;

        case ZZMLGraphcode.Group:
          ZZMLSGGroup g = new ZZMLSGGroup();
          _ReadGraphicsObject(g);
          g.layoutType = _ReadInt();
          g.SetProps( _ReadString() );
          o = g;
          break;

        case ZZMLGraphcode.Ellipse:
          ZZMLSGEllipse e = new ZZMLSGEllipse();
          _ReadGraphicsObject(e);
          e.Pen = _ReadColor();
          o = e;
          break;
    
        case ZZMLGraphcode.Circle:
          ZZMLSGCircle ci = new ZZMLSGCircle();
          _ReadGraphicsObject(ci);
          ci.Pen = _ReadColor();
          o = ci;
          break;
        
        case ZZMLGraphcode.Text:
          ZZMLSGText tx = new ZZMLSGText();
          _ReadGraphicsObject(tx);
          tx.Text = _ReadString();
          _ReadTextProperties(tx);
          o = tx;
          break;

        case ZZMLGraphcode.Path:
          ZZMLSGPath p = new ZZMLSGPath();
          _ReadGraphicsObject(p);
          p.Pen = _ReadColor();
          p.PathData = _DeserializeObjectReference( _ReadObjectReference() ) as ArrayList;
          o = p;
          break;

        case ZZMLGraphcode.PathElement:
          // Path element: a type byte, an operand count byte, then Count shorts stored from the
          // highest-numbered operand down.
          ZZMLSGPathElement pe = new ZZMLSGPathElement((ZZMLSGPathElementType)_Stream.ReadByte());
          pe.Count = (byte)_Stream.ReadByte();
          // Each case falls through to the next lower one, so Count 3 reads Data3, Data2, then
          // Data1; a Count of 0 or above 6 reads nothing.
          switch( pe.Count )
          {
            case 6: pe.Data6 = _ReadShort();
              goto case 5;
            case 5: pe.Data5 = _ReadShort();
              goto case 4;
            case 4: pe.Data4 = _ReadShort();
              goto case 3;
            case 3: pe.Data3 = _ReadShort();
              goto case 2;
            case 2: pe.Data2 = _ReadShort();
              goto case 1;
            case 1: pe.Data1 = _ReadShort();
              break;
          }
          o = pe;
          break;

        case ZZMLGraphcode.Image:
          ZZMLSGImage img = new ZZMLSGImage();
          _ReadGraphicsObject(img);
          img.Href = _ReadString();
          // A length of zero or less leaves ImageData null; otherwise the length must fit in the
          // remaining bytes.
          int numImageBytes = _ReadInt();
          if( numImageBytes > 0 )
          {
            _CheckCount( numImageBytes, 1 );
            img.ImageData = new byte[numImageBytes];
            _Stream.Read(img.ImageData,0,numImageBytes);
          }
          o = img;
          break;

        case ZZMLGraphcode.StoreImage:
          ZZMLSGStoreImage cachedImage = new ZZMLSGStoreImage();
          _ReadGraphicsObject(cachedImage);
          cachedImage.Path = _ReadString();
          cachedImage.ScaleMode = (ZZMLSGScaleMode)_ReadShort();
          o = cachedImage;
          break;

        case ZZMLGraphcode.Button:
          ZZMLSGButton button = new ZZMLSGButton();
          _ReadGraphicsObject(button);
          button.Text = _ReadString();
          button.Type = (ZZMLSGButtonType)_ReadShort();
          button.EnabledImagePath = _ReadString();
          button.EnabledFocusedImagePath = _ReadString();
          button.DisabledImagePath = _ReadString();
          button.SelectedEnabledImagePath = _ReadString();
          button.SelectedEnabledFocusedImagePath = _ReadString();
          button.SelectedDisabledImagePath = _ReadString();
          button.TextColor = _ReadColor();
          button.DisabledTextColor = _ReadColor();
          button.ContentAlignment = (ZZMLSGContentAlignment)_ReadShort();
          // Flags use _ReadByte, which rejects end of stream, and any non-zero byte means true.
          button.Enabled = _ReadByte() != 0;
          button.Selected = _ReadByte() != 0;
          button.FontFamily = _ReadString();
          button.FontSize = _ReadShort();
          button.FontStyle = (ZZMLSGFontStyle)_Stream.ReadByte();
          o = button;
          break;

        case ZZMLGraphcode.CommandButton:
          ZZMLSGCommandButton commandButton = new ZZMLSGCommandButton();
          _ReadGraphicsObject(commandButton);
          commandButton.Text = _ReadString();
          o = commandButton;
          break;

        case ZZMLGraphcode.RadioButton:
          ZZMLSGRadioButton radioButton = new ZZMLSGRadioButton();
          _ReadGraphicsObject(radioButton);
          radioButton.Text = _ReadString();
          o = radioButton;
          break;

        case ZZMLGraphcode.CheckBox:
          ZZMLSGCheckBox checkBox = new ZZMLSGCheckBox();
          _ReadGraphicsObject(checkBox);
          checkBox.Text = _ReadString();
          o = checkBox;
          break;

        case ZZMLGraphcode.TextBox:
          ZZMLSGTextBox textBox = new ZZMLSGTextBox();
          _ReadGraphicsObject(textBox);
          textBox.Text = _ReadString();
          o = textBox;
          break;

        case ZZMLGraphcode.ListBox:
          ZZMLSGListBox listBox = new ZZMLSGListBox();
          _ReadGraphicsObject(listBox);
          listBox.Text = _ReadString();
          _ReadTextProperties(listBox);
          listBox.AllowUserItem = _ReadByte() != 0;
          listBox.Sorted = _ReadByte() != 0;
          // A string takes at least its one presence byte, so the item count is bounded at one
          // byte per item.
          int numItems = _CheckCount( _ReadInt(), 1 );
          for( int i = 0 ; i < numItems ; ++i )
            listBox.ListItems.Add(_ReadString());
          o = listBox;
          break;

        case ZZMLGraphcode.Rect:
          o = _ReadRect();
          break;

        case ZZMLGraphcode.FillStyle:
          o = _ReadFillStyle();
          break;

        case ZZMLGraphcode.Color:
          o = _ReadColor();
          break;

        case ZZMLGraphcode.Stop:
          o = _ReadStop();
          break;

        case ZZMLGraphcode.LinearGradient:
          o = _ReadLinearGradient();
          break;

        case ZZMLGraphcode.String:
          o = _ReadString();
          break;
          
        case ZZMLGraphcode.Array:
          // Array length is a short; each element is decoded inline and takes at least its
          // two-byte graphcode.
          int arrayItemCount = _CheckCount( _ReadShort(), 2 );
          ArrayList theList = new ArrayList(arrayItemCount);
          for( int i = 0 ; i < arrayItemCount ; ++i )
            theList.Add( _DeserializeObject() );
          o = theList;
          break;

        default:
          // An unknown graphcode is reported through CONSTRAINT.FAIL; if that returns, the result
          // is null.
          CONSTRAINT.FAIL("Error deserializing object: gc = " + gc);
          break;
      }

      return o;
    }

    /// <summary>
    /// Decodes the object at an absolute stream offset, then seeks back so the caller continues
    /// where it was. An offset of zero or less means no object and returns null without moving the
    /// stream.
    /// </summary>
    object _DeserializeObjectReference(long offset)
    {
      object o = null;
      long initialPos = _Stream.Position, pos;

      if( offset > 0 )
      {
        if( offset >= _Stream.Length )
          throw new IOException("Object reference out of range: " + offset);
        // Only offsets on the current decode path are tracked, so a reference back to an ancestor
        // throws, while two references to the same offset from unrelated places decode into two
        // separate objects.
        if( _OffsetsInProgress.Contains(offset) )
          throw new IOException("Circular object reference: " + offset);
        _OffsetsInProgress[offset] = true;
        try
        {
          _Stream.Position = pos = offset;
          o = _DeserializeObject();
        }
        finally
        {
          // Unmarked once decoding ends, so the same offset can be decoded again from another
          // place.
          _OffsetsInProgress.Remove(offset);
        }
        _Stream.Position = initialPos;
      }

      return o;
    }

    /// <summary>
    /// Rejects negative counts and counts that cannot fit in the bytes left. With 10 bytes
    /// remaining and 2 bytes per item, at most 5 items pass; 6 throws IOException.
    /// </summary>
    int _CheckCount(int count, int minBytesPerItem)
    {
      if( count < 0 || count > (_Stream.Length - _Stream.Position) / minBytesPerItem )
        throw new IOException("Invalid count in stream: " + count);
      return count;
    }

    /// <summary>
    /// References are stored as 32-bit ints and widened; negative values fall into the no-object
    /// case.
    /// </summary>
    long _ReadObjectReference()
    {
      return _ReadInt();
    }

    /// <summary>
    /// Reads the field block shared by every drawable type in a fixed wire order and returns the
    /// object it was given.
    /// </summary>
    ZZMLSGGraphicsObject _ReadGraphicsObject(ZZMLSGGraphicsObject g)
    {
      g.ID = _ReadString();
      // Bounds goes through the property setters, which mark X and Y as set and shift BoundsMode;
      // the XWasSet, YWasSet and BoundsMode reads that follow overwrite those effects with the
      // stored values, so this order matters.
      g.Bounds = _ReadRect();
      g.XWasSet = _ReadShort() != 0;
      g.YWasSet = _ReadShort() != 0;
      g.Visible = _ReadShort() != 0;
      g.Focusable = _ReadShort() != 0;
      g.FillStyle = _DeserializeObjectReference( _ReadObjectReference() ) as ZZMLSGFillStyle;
      g.BoundsMode = (ZZMLSGBoundsMode)_ReadShort();
      // The focus scheme is space-separated: a lone "ownerDraw" sets OwnerDrawsFocus and key=value
      // pairs set focus targets. For "left=a down=b ownerDraw", LeftFocusID is "a", DownFocusID is
      // "b" and OwnerDrawsFocus is true; unknown keys and tokens with several '=' are ignored.
      string focusScheme = _ReadString();
      char[] spaceSplitChars = {' '}, eqSplitChars = {'='};
      string[] spaceSplitStrings = focusScheme.Split(spaceSplitChars);
      foreach( string s in spaceSplitStrings )
      {
        string[] eqSplitStrings = s.Split(eqSplitChars);
        switch( eqSplitStrings.Length )
        {
          case 1: // must be "ownerDraw"
              switch( eqSplitStrings[0] )
              {
                case "ownerDraw":  g.OwnerDrawsFocus = true;  break;
              }
            break;
            
            case 2:
              switch( eqSplitStrings[0] )
              {
                case "after":  g.FocusAfterUseID = eqSplitStrings[1]; break;
                case "left":   g.LeftFocusID = eqSplitStrings[1]; break;
                case "right":  g.RightFocusID = eqSplitStrings[1]; break;
                case "up":     g.UpFocusID = eqSplitStrings[1]; break;
                case "down":   g.DownFocusID = eqSplitStrings[1]; break;
              }
              break;
        }
      }
      // Children are present only when this flag byte is exactly 1, and then come as a reference
      // to an array.
      if( _Stream.ReadByte() == 1 )
        g.Children = _DeserializeObjectReference( _ReadObjectReference() ) as ArrayList;
      return g;
    }

    ZZMLSGRect _ReadRect()
    {
      ZZMLSGRect r = new ZZMLSGRect();
      r.X = _ReadShort();
      r.Y = _ReadShort();
      r.Width = _ReadShort();
      r.Height = _ReadShort();
      return r;
    }

    ZZMLSGFillStyle _ReadFillStyle()
    {
      ZZMLSGFillStyle f = new ZZMLSGFillStyle();
      f.Color = _ReadColor();
      f.LinearGradient = _ReadLinearGradient();
      return f;
    }

    ZZMLSGColor _ReadColor()
    {
      // A zero flag byte means no colour; otherwise three bytes follow in red, green, blue order.
      if( _Stream.ReadByte() == 0 )
        return null;
        
      byte[] rgb = new byte[3];
      _Stream.Read(rgb,0,3);
      return new ZZMLSGColor( rgb[0], rgb[1], rgb[2] );
    }

    ZZMLSGStop _ReadStop()
    {
      ZZMLSGStop s = new ZZMLSGStop();
      s.Offset = _ReadShort();
      s.Color = _ReadColor();
      return s;
    }

    ZZMLSGLinearGradient _ReadLinearGradient()
    {
      // A zero flag byte means no gradient; its stops follow as a reference to an array.
      if( _Stream.ReadByte() == 0 )
        return null;
        
      ZZMLSGLinearGradient gradient = new ZZMLSGLinearGradient();
      gradient.ID = _ReadString();
      gradient.X1 = _ReadShort();
      gradient.Y1 = _ReadShort();
      gradient.X2 = _ReadShort();
      gradient.Y2 = _ReadShort();
      gradient.Stops = _DeserializeObjectReference( _ReadObjectReference() ) as ArrayList;
      gradient.GradientUnits = (ZZMLSGGradientUnits)_Stream.ReadByte();
      gradient.offsetX = _ReadInt();
      gradient.offsetY = _ReadInt();
      gradient.scaleX = _ReadInt();
      gradient.scaleY = _ReadInt();
      return gradient;
    }

    ZZMLSGText _ReadTextProperties(ZZMLSGText t)
    {
      t.FontFamily = _ReadString();
      t.FontSize = _ReadShort();
      t.FontStyle = (ZZMLSGFontStyle)_Stream.ReadByte();
      t.Alignment = (ZZMLSGTextAlignment)_ReadShort();
      t.Editable = _ReadShort() != 0;
      t.BackgroundColor = _ReadColor();
      t.BorderColor = _ReadColor();
      t.DisabledTextColor = _ReadColor();
      t.DisabledBackgroundColor = _ReadColor();
      t.DisabledBorderColor = _ReadColor();
      t.FocusedTextColor = _ReadColor();
      t.FocusedBackgroundColor = _ReadColor();
      t.FocusedBorderColor = _ReadColor();
      t.InputMode = (ZZMLSGInputMode)_ReadShort();
      t.StorePath = _ReadString();
      return t;
    }

    /// <summary>
    /// A zero presence byte gives null, while a present string of length zero gives the empty
    /// string. Characters are big-endian 16-bit code units, two bytes each.
    /// </summary>
    string _ReadString()
    {
      if( _Stream.ReadByte() == 0 )
        return null;
        
      short numChars = (short)_CheckCount( _ReadShort(), 2 );
      StringBuilder theString = new StringBuilder(numChars);
      for( int i = 0 ; i < numChars ; ++i )
      {
        char c = (char)_ReadShort();
        theString.Append(c);
      }
      return theString.ToString();
    }

    ZZMLGraphcode _ReadGraphcode()
    {
      ushort gc = (ushort)_ReadShort();
      ZZMLGraphcode g = (ZZMLGraphcode)gc;
      return g;
    }

    /// <summary>
    /// Combines a signed high short with an unsigned low short; without the ushort cast a negative
    /// low half would borrow from the high half. Shorts 0x0001 and 0xFFFF give 65536 + 65535 =
    /// 131071.
    /// </summary>
    int _ReadInt()
    {
      int i;
      i = _ReadShort();
      i = (i<<16) + ((ushort)_ReadShort());
      return i;
    }

    /// <summary>
    /// Big-endian: the first byte is the high half. Bytes 0xFF, 0xFE give 65280 + 254 = 65534,
    /// which wraps to -2 as a short.
    /// </summary>
    short _ReadShort()
    {
      short s;
      s = (short)_Stream.ReadByte();
      s = (short)((s<<8) + ((ushort)_Stream.ReadByte()));
      return s;
    }

    byte _ReadByte()
    {
      int val = _Stream.ReadByte();
      CONSTRAINT.REQUIRE(val!=-1, "Unexpected end of stream");
      return (byte)val;
    }
}
}
