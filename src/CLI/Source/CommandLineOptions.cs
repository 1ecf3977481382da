/// <summary>
/// Holds the flag names, lowercase and without the slash, that CommandLineHelp uses as keys in its
/// help and argument tables. Those tables compare keys exactly and case-sensitively, so a name must
/// be passed in this form to match. The fields are public static and not readonly, so assigning one
/// changes it for every reader, but CommandLineHelp copies the values into its tables when it is
/// first used, and later changes do not reach those tables.
/// </summary>
class CommandLineOptions
{
    // Known flags, without the leading "/"
    public static string ActivateFlag = "activate";
    public static string ActivateAllFlag = "activateall";
    public static string AddBlockedPackageFlag = "addblockedpackage";
    public static string AddServersFlag = "addservers";
    public static string ApplyActivationCodesFlag = "applyactivationcodes";
    public static string BypassGuestRestrictionFlag = "bypassguestrestriction";
    public static string ClearAllActivationDataFlag = "clearallactivationdata";
    public static string ClearAllServersFlag = "clearallservers";
    public static string ComponentFlag = "component";
    public static string DeactivateFlag = "deactivate";
    public static string DisableLoggingFlag = "disablelogging";
    public static string DiskOnlyFlag = "diskonly";
    public static string EnableLoggingFlag = "enablelogging";
    public static string ExportComputerIdFlag = "exportcomputerid";
    public static string ExportConfigFlag = "exportconfig";
    public static string FamilyFlag = "family";
    public static string HelpFlag = "help";
    public static string InternalSilentActivateFlag = "internalsilentactivate";
    public static string LocaleFlag = "locale";
    public static string NameFlag = "name";
    public static string PackageFlag = "package";
    /// <summary>
    /// The text is "productname", not "product".
    /// </summary>
    public static string ProductFlag = "productname";
    public static string ProductVersionFlag = "productversion";
    public static string RemoveBlockedPackageFlag = "removeblockedpackage";
    public static string RemoveServersFlag = "removeservers";
    public static string SerialNumberFlag = "serialnumber";
    public static string SetSerialNumbersFlag = "setserialnumbers";
    public static string SilentFlag = "silent";
    /// <summary>
    /// TypeFlag, NameFlag, VersionFlag and SerialNumberFlag are the argument names that help maps
    /// to the activate entry.
    /// </summary>
    public static string TypeFlag = "type";
    public static string VersionFlag = "version";
}
