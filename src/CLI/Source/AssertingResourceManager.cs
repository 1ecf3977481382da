/*
 * Looks up resource strings like the base manager, but passes each result and its name to
 * Logger.AssertNotNull first, then returns the result unchanged, null included.
 */
using NationalInstruments.LicenseManagement.Engine;

public class AssertingResourceManager : System.Resources.ResourceManager
{
    public AssertingResourceManager(string baseName, System.Reflection.Assembly assembly)
        : base(baseName, assembly)
    { }

    public override string GetString(string name)
    {
        string retValue = base.GetString(name);
        Logger.AssertNotNull(retValue, "Not Found In Resource File [{0}]", name);
        return retValue;
    }
}
