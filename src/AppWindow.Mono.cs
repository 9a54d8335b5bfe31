namespace evveZo.Desktop;

/// <summary>
/// Mono's WinForms has no Control.DeviceDpi and no Form.DpiChanged; a method touching either
/// fails to load there. Off Windows these take their place: the screen is read at 96 DPI and no
/// DPI change is ever raised.
/// </summary>
internal partial class AppWindow
{
    private new int DeviceDpi => 96;
#pragma warning disable CS0067
    private new event EventHandler? DpiChanged;
#pragma warning restore CS0067
}
