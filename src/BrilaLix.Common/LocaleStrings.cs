/*
 * Loads two localized UI texts into static fields from the embedded BrilaLix.Common.LocaleStrings
 * resources. The fields stay null until InitLocalization has run.
 */
using System.Globalization;
using System.Resources;

namespace BrilaLix.Common
{
    public static class LocaleStrings
    {
        public static string RESTART_UTILITY_TITLE_TEXT;
        public static string RESTART_UTILITY_UNHANDLED_EXCEPTION_TEXT;

        public static void InitLocalization(string locale)
        {
            // A null locale means the current UI culture. A name CultureInfo does not recognize
            // makes the constructor throw.
            CultureInfo culture = locale == null ? CultureInfo.CurrentUICulture : new CultureInfo(locale);
            ResourceManager resources = new ResourceManager("BrilaLix.Common.LocaleStrings", typeof(LocaleStrings).Assembly);
            RESTART_UTILITY_TITLE_TEXT = resources.GetString("RESTART_UTILITY_TITLE_TEXT", culture);
            RESTART_UTILITY_UNHANDLED_EXCEPTION_TEXT = resources.GetString("RESTART_UTILITY_UNHANDLED_EXCEPTION_TEXT", culture);
        }
    }
}
