/// <summary>
/// Platform kinds; DesktopW32 is an alias with Win32NT's value.
/// </summary>
public enum Platform
{
  PocketPC,
  WindowsCE,
  Smartphone,
  Win32NT,
  Win32S,
  Win32Windows,
  Unknown,
  DesktopW32 = Win32NT
}
