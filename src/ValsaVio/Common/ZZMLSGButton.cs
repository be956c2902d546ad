/*
 * Image button widget holding image paths for each enabled, focused and selected combination, text
 * colours, alignment, state flags and font.
 */
using ValsaVio.Diagnostics;

namespace ValsaVio.Common
{
  public class ZZMLSGButton : ZZMLSGWidget
  {
    public ZZMLSGButtonType Type;
    public string EnabledImagePath;
    public string EnabledFocusedImagePath;
    public string DisabledImagePath;
    public string SelectedEnabledImagePath;
    public string SelectedEnabledFocusedImagePath;
    public string SelectedDisabledImagePath;
    public ZZMLSGColor TextColor;
    public ZZMLSGColor DisabledTextColor;
    public ZZMLSGContentAlignment ContentAlignment;
    public bool Enabled = true;
    public bool Selected = true;
    /// <summary>
    /// Font defaults match ZZMLSGText's: sanserif, size 10, regular.
    /// </summary>
    public string FontFamily = "sanserif";
    public short FontSize = 10;
    public ZZMLSGFontStyle FontStyle = ZZMLSGFontStyle.Regular;
    
    public ZZMLSGButton()
      : base()
    {
    }
  }
}
