/*
 * Drives the card-menu smoke scenario against the menu window, reading its live state to decide
 * each check and saving screenshots. CaptureAsync waits briefly, saves a PNG of the menu, measures
 * the visible panels, and then renders dark and bright composites from that PNG. The remaining
 * methods are pass-or-fail predicates. They either run a DOM query in the menu's WebView or read
 * the menu's visibility and the context's test flags.
 */
using System.Text.Json;

namespace evveZo.Desktop;

internal static partial class SmokeChecks
{
    private sealed partial class MenuScenario
    {
        internal async Task CaptureAsync(string name)
        {
            // A fixed pause before the screenshot and measurement, so both see the same settled
            // layout.
            await Task.Delay(350);
            await SmokeChecks.Capture(menu, output, name);
            // ExecuteScriptAsync returns the script result JSON-encoded, and the script itself
            // returns a JSON string. The text is therefore unwrapped twice: first into a string,
            // then into rows of [left, top, width, height] for each non-hidden panel.
            double[][] panels = JsonSerializer.Deserialize<double[][]>(JsonSerializer.Deserialize<string>(await SmokeChecks.Evaluate(menu,
                "JSON.stringify([...document.querySelectorAll('.panel')].filter(p=>!p.hidden).map(p=>{const r=p.getBoundingClientRect();return [r.left,r.top,r.width,r.height]}))")));
            // Each tuple pairs an output suffix with a background image and the bright flag that
            // ComposeMenu receives.
            foreach ((string variant, string scene, bool bright) in new (string, string, bool)[]
            {
                ("dark", "assets/scene.jpg", false),
                ("bright", "assets/scene-winter.png", true),
            })
            {
                // Reads the PNG that Capture just wrote under the same "native-" name, and writes
                // one composite per variant, such as native-open-dark.png.
                SmokeChecks.ComposeMenu(
                    Path.Combine(directory, "native-" + name + ".png"),
                    panels,
                    Path.Combine(Program.AssetDirectory, scene),
                    bright,
                    Path.Combine(directory, $"native-{name}-{variant}.png"));
            }
        }

        internal async Task<bool> CornerFocusedAsync()
        {
            // The script result arrives JSON-encoded, so a true condition comes back as the text
            // "true". A missing active element yields undefined, which does not match.
            return await SmokeChecks.Evaluate(menu, "document.activeElement?.classList.contains('corner')&&document.querySelectorAll('.panel:not([hidden])').length===2") == "true";
        }

        internal async Task<bool> PositionSelectedAsync()
        {
            return await SmokeChecks.Evaluate(menu, "document.querySelectorAll('.panel:not([hidden])').length===1&&document.activeElement?.dataset?.id==='position'") == "true";
        }

        internal async Task<bool> SmallSizeSelectedAsync()
        {
            return await SmokeChecks.Evaluate(menu, "document.querySelectorAll('.panel:not([hidden])').length===2&&document.activeElement?.dataset?.id==='size:small'") == "true";
        }

        internal Task<bool> MenuClosedAsync()
        {
            // Requires both the context flag and the window's visibility to agree that the menu is
            // closed.
            return Task.FromResult(!context.MenuOpenForTest && !menu.Visible);
        }

        internal Task<bool> MenuOpenAsync()
        {
            return Task.FromResult(menu.Visible && context.MenuOpenForTest);
        }

        internal Task<bool> MenuClosedAgainAsync()
        {
            return Task.FromResult(!context.MenuOpenForTest && !menu.Visible);
        }

        internal Task<bool> MenuNotOpenAsync()
        {
            return Task.FromResult(!context.MenuOpenForTest);
        }

        internal Task<bool> MenuReopenedAsync()
        {
            return Task.FromResult(menu.Visible && context.MenuOpenForTest);
        }

        internal Task<bool> CardPreferenceAppliedAsync()
        {
            // Passes only once the menu is closed and the second item of the context's
            // card-preference tuple is true.
            return Task.FromResult(!context.MenuOpenForTest && context.CardPreferencesForTest.Item2);
        }
    }
}
