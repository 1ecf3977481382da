// Stand-in for the licence-manager engine (NationalInstruments.LicenseManagement.Engine.Common),
// which can't be had: the values that the command line passes to the engine.
namespace NationalInstruments.LicenseManagement.Engine.Common
{
    public enum SourceOfActivation
    {
        Phone
    }

    public enum TypeOfActivation
    {
        Individual,
        Batch,
        ActivateAll
    }

    public enum ApplyActivationCodeStatus
    {
        ActivationCodeError,
        ActivationCodeNotCompatible
    }
}
