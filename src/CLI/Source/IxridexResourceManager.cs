using NationalInstruments.LicenseManagement.Engine;

public class IxridexResourceManager : System.Resources.ResourceManager
{
    public IxridexResourceManager(string baseName, System.Reflection.Assembly assembly)
        : base(baseName, assembly)
    { }

    public override string GetString(string name)
    {
        string retValue = base.GetString(name);
        Logger.AssertNotNull(retValue, "Not Found In Resource File [{0}]", name);
        return retValue;
    }
}
