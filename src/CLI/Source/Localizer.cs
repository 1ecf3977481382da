/// <summary>
/// Reads the command line's embedded localized strings through one lazily created
/// AssertingResourceManager and formats text with the culture held in Locale. String lookup leaves
/// the choice of resource culture to the manager, so Locale affects only the formatting in Format
/// and GetFormattedString. While Locale is null, string.Format uses the current culture.
/// </summary>
class Localizer
{
    static Localizer()
    {
        Locale = null;
        localizedResourcesInternal = null;
    }

    private static AssertingResourceManager LocalizedResources
    {
        get
        {
            // The manager is created on the first lookup and reused for every later one.
            if (localizedResourcesInternal == null)
            {
                localizedResourcesInternal =
                    new AssertingResourceManager("CommandLine.LocalizedResources.LocalizedResources",
                                            System.Reflection.Assembly.GetExecutingAssembly());
            }
            return localizedResourcesInternal;
        }
    }

    public static System.Globalization.CultureInfo Locale
    {
        get
        {
            return localeInternal;
        }
        set
        {
            localeInternal = value;
        }

    }

    public static string Format(string formatString, params object[] args)
    {
        return string.Format(localeInternal, formatString, args);
    }

    public static string GetString(string lookup)
    {
        return LocalizedResources.GetString(lookup);
    }

    public static string GetFormattedString(string lookup, params object[] args)
    {
        string format = LocalizedResources.GetString(lookup);

        // A missing name returns null after the manager's assert, instead of formatting a null
        // string.
        if (format != null)
        {
            return string.Format(localeInternal, format, args);
        }

        return null;
    }

    private static System.Globalization.CultureInfo localeInternal;
    private static AssertingResourceManager localizedResourcesInternal;
}
