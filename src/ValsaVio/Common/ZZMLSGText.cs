/*
 * Text node with font, alignment, editability, an input mode and a store path, plus optional
 * background and border colours and separate text, background and border colours for focused and
 * disabled states.
 */
namespace ValsaVio.Common
{
  public class ZZMLSGText : ZZMLSGGraphicsObject
  {
    public string Text;
    public ZZMLSGTextAlignment Alignment = ZZMLSGTextAlignment.Left;
    public string FontFamily = "sanserif";
    public short FontSize = 10;
    public ZZMLSGFontStyle FontStyle = ZZMLSGFontStyle.Regular;
    public bool Editable = false;
    public ZZMLSGColor BackgroundColor;
    public ZZMLSGColor BorderColor;
    public ZZMLSGColor FocusedTextColor;
    public ZZMLSGColor FocusedBackgroundColor;
    public ZZMLSGColor FocusedBorderColor;
    public ZZMLSGColor DisabledTextColor;
    public ZZMLSGColor DisabledBackgroundColor;
    public ZZMLSGColor DisabledBorderColor;
    public ZZMLSGInputMode InputMode;
    public string StorePath;
    
    public ZZMLSGText()
      : base()
    {
    }
    
    public ZZMLSGText(short x, short y, short width, short height, string text)
      : base()
    {
      // Set through the Bounds property, which marks X and Y as set and adjusts BoundsMode.
      Bounds = new ZZMLSGRect(x,y,width,height);
      Text = text;
    }
  }
}
