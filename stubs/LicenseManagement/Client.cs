// Stand-in for the licence-manager engine (NationalInstruments.LicenseManagement.ClientInteraction),
// which can't be had. The maker's licensing wizard is a window of another program, which isn't here:
// every wizard this client starts answers Cancel.
using System.Collections.Generic;
using System.Globalization;
using NationalInstruments.LicenseManagement.Engine;
using NationalInstruments.LicenseManagement.Engine.Common;

namespace NationalInstruments.LicenseManagement.ClientInteraction
{
    public enum RequestType
    {
        Package,
        Family,
        Component
    }

    public enum WizardMode
    {
        Activation,
        GetMoreLicensesRequest
    }

    public enum DemoStartMode
    {
        Permanent
    }

    public enum WizardAction
    {
        Cancel,
        Exit
    }

    public class CheckoutRequest
    {
        public CheckoutRequest(string name, Version version, RequestType requestType)
        {
            Name = name;
            Version = version;
        }

        internal string Name { get; }

        internal Version Version { get; }
    }

    public class SerialNumberInfo
    {
        public SerialNumberInfo(string name, Version version, string serialNumber)
        {
            Name = name;
            Version = version;
            SerialNumber = serialNumber;
        }

        internal string Name { get; }

        internal Version Version { get; }

        internal string SerialNumber { get; }
    }

    public class CustomWizardInfo
    {
        public CustomWizardInfo(WizardMode wizardMode, string productName, Version productVersion, DemoStartMode demoStartMode)
        {
        }
    }

    public class WizardResponse
    {
        internal WizardResponse(WizardAction wizardAction)
        {
            WizardAction = wizardAction;
        }

        public WizardAction WizardAction { get; }
    }

    public class Client
    {
        public static Client CreateClient(CultureInfo culture)
        {
            return new Client();
        }

        // SetSerialNumber stores each serial number as it comes: nothing more to do here.
        public static void UpdateSerialNumbers()
        {
        }

        public void SetSerialNumber(SerialNumberInfo serialNumberInfo)
        {
            LicensingEngine.SetSerialNumber(serialNumberInfo.Name, serialNumberInfo.Version, serialNumberInfo.SerialNumber);
        }

        public void StartLicensingWizard(
            List<CheckoutRequest> checkoutRequests,
            CustomWizardInfo customWizardInfo,
            CultureInfo culture,
            SourceOfActivation sourceOfActivation,
            out WizardResponse response)
        {
            StartLicensingWizard(checkoutRequests, customWizardInfo, culture, out response);
        }

        public void StartLicensingWizard(
            List<CheckoutRequest> checkoutRequests,
            CustomWizardInfo customWizardInfo,
            CultureInfo culture,
            out WizardResponse response)
        {
            response = new WizardResponse(WizardAction.Cancel);
        }
    }
}
