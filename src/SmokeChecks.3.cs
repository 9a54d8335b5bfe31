namespace evveZo.Desktop;

internal static partial class SmokeChecks
{
}
