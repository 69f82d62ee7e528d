/*
 * Switches the process to the requested culture so that resource strings and formatting follow it.
 * It falls back to en-US when the name is not a known culture.
 */
using System.Globalization;

namespace MelvoVex;

public static class LocalizationHelper
{
    public static void Initialize(string? language)
    {
        // Null or blank input leaves the current cultures unchanged.
        if (string.IsNullOrWhiteSpace(language))
        {
            return;
        }

        try
        {
            var culture = new CultureInfo(language);
            CultureInfo.CurrentCulture = culture;
            CultureInfo.CurrentUICulture = culture;
            // The default thread cultures also cover threads started after this call.
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
        }
        catch (CultureNotFoundException)
        {
            var fallback = new CultureInfo("en-US");
            CultureInfo.CurrentCulture = fallback;
            CultureInfo.CurrentUICulture = fallback;
            CultureInfo.DefaultThreadCurrentCulture = fallback;
            CultureInfo.DefaultThreadCurrentUICulture = fallback;
        }
    }
}
