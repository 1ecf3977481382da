using NationalInstruments.LicenseManagement.EngineInterface;

namespace NationalInstruments.LicenseManagement.CommandLine
{
    /// <summary>
    /// This class provides a set of recognized and supported preferences for the command line
    /// to support toggling behavior when need to handle unforeseen customer scenarios.
    /// For more information, see <see cref="NationalInstruments.LicenseManagement.EngineInterface.FeatureToggle"/>
    /// </summary>
    public static class CommandLineFeatureToggles
    {
        /// <summary>
        /// Preference tag handed to the toggle; its default status below is Disabled, so OEM
        /// support starts off.
        /// </summary>
        private const string _oemSupportPreferenceTag = "OEMSupport";

        /// <summary>
        /// Toggles support for OEM supported activation.
        /// For configuration information, see <see cref="NationalInstruments.LicenseManagement.EngineInterface.FeatureToggle"/>
        /// </summary>
        public static FeatureToggle OEMSupport { get; } = new FeatureToggle(_oemSupportPreferenceTag, FeatureToggle.Status.Disabled);
    }
}
