class CommandLineOptions
{
    // Known flags, without the leading "/"
    public static string s_activateFlag = "activate";
    public static string s_activateAllFlag = "activateall";
    public static string s_addBlockedPackageFlag = "addblockedpackage";
    public static string s_addServersFlag = "addservers";
    public static string s_bypassGuestRestrictionFlag = "bypassguestrestriction";
    public static string s_clearAllActivationDataFlag = "clearallactivationdata";
    public static string s_clearAllServersFlag = "clearallservers";
    public static string s_componentFlag = "component";
    public static string s_disableLoggingFlag = "disablelogging";
    public static string s_diskOnlyFlag = "diskonly";
    public static string s_enableLoggingFlag = "enablelogging";
    public static string s_exportComputerIdFlag = "exportcomputerid";
    public static string s_exportConfigFlag = "exportconfig";
    public static string s_familyFlag = "family";
    public static string s_helpFlag = "help";
    public static string s_internalSilentActivateFlag = "internalsilentactivate";
    public static string s_localeFlag = "locale";
    public static string s_nameFlag = "name";
    public static string s_packageFlag = "package";
    public static string s_productFlag = "productname";
    public static string s_productVersionFlag = "productversion";
    public static string s_removeBlockedPackageFlag = "removeblockedpackage";
    public static string s_removeServersFlag = "removeservers";
    public static string s_serialNumberFlag = "serialnumber";
    public static string s_setSerialNumbersFlag = "setserialnumbers";
    public static string s_silentFlag = "silent";
    public static string s_typeFlag = "type";
    public static string s_versionFlag = "version";
}
