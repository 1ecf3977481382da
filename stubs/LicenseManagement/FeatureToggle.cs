// Stand-in for the licence-manager engine (NationalInstruments.LicenseManagement.EngineInterface),
// which can't be had: a toggle that the command line declares and nothing here reads.
namespace NationalInstruments.LicenseManagement.EngineInterface
{
    public class FeatureToggle
    {
        public enum Status
        {
            Disabled,
            Enabled
        }

        public FeatureToggle(string preferenceTag, Status defaultStatus)
        {
        }
    }
}
