// Stand-in for the licence-manager engine (NationalInstruments.LicenseManagement.Engine), which
// can't be had. It keeps this machine's licensing settings as plain text files in its data folder:
// the one LICENSE_MANAGER_DATA names, else LicenseManager under the user's local application data.
// licenses.txt lists the licences installed here, one a line, "name version activated" or
// "name version notactivated": installers write it, or a user by hand. No activation code is accepted.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using NationalInstruments.LicenseManagement.Activation;
using NationalInstruments.LicenseManagement.ClientInteraction;
using NationalInstruments.LicenseManagement.Engine.Common;
using Version = NationalInstruments.LicenseManagement.ClientInteraction.Version;

namespace NationalInstruments.LicenseManagement.Engine
{
    public class LicenseInfo
    {
        private const string ActivatedState = "activated";

        internal LicenseInfo(string line)
        {
            var fields = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            Name = fields[0];
            Version = new Version(fields.ElementAtOrDefault(1));
            Activated = fields.ElementAtOrDefault(2) == ActivatedState;
        }

        internal string Name { get; }

        internal Version Version { get; }

        internal bool Activated { get; set; }

        public PackageActivationRequest CreatePackageActivationRequest()
        {
            return new PackageActivationRequest(Name, Version.ToFlexString(), null, null);
        }

        public override string ToString()
        {
            return Name + " " + Version + " " + (Activated ? ActivatedState : "not" + ActivatedState);
        }
    }

    public static class LicensingEngine
    {
        private const string ServersFile = "servers.txt";
        private const string BlockedPackagesFile = "blockedpackages.txt";
        private const string SettingsFile = "settings.txt";
        private const string SerialNumbersFile = "serialnumbers.txt";
        private const string LicensesFile = "licenses.txt";
        private const string LoggingEndSetting = "loggingend";
        private const string MachineIdFile = "/etc/machine-id";

        // A host name, or port@host.
        private static readonly Regex s_serverNamePattern = new Regex(@"^(\d+@)?[A-Za-z0-9]([A-Za-z0-9.-]*[A-Za-z0-9])?$");

        private static List<string> s_servers;
        private static List<string> s_blockedPackages;
        private static Dictionary<string, string> s_settings;
        private static Dictionary<string, string> s_serialNumbers;
        private static List<LicenseInfo> s_licenses;

        internal static string DataFolder { get; private set; }

        internal static DateTime LoggingEnd
        {
            get
            {
                return s_settings.TryGetValue(LoggingEndSetting, out var end)
                    ? DateTime.Parse(end, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                    : DateTime.MinValue;
            }
        }

        public static string ComputerId
        {
            get
            {
                var machineId = File.Exists(MachineIdFile) ? File.ReadAllText(MachineIdFile).Trim() : Environment.MachineName;
                return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(machineId)), 0, 10);
            }
        }

        // The stand-in reads the data folder once, here, and does not watch it for changes.
        public static void Initialize(CultureInfo culture, bool watchForChanges)
        {
            DataFolder = Environment.GetEnvironmentVariable("LICENSE_MANAGER_DATA");
            if (string.IsNullOrEmpty(DataFolder))
            {
                DataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LicenseManager");
            }

            s_servers = ReadLines(ServersFile);
            s_blockedPackages = ReadLines(BlockedPackagesFile);
            s_settings = ReadSettings(SettingsFile);
            s_serialNumbers = ReadSettings(SerialNumbersFile);
            s_licenses = ReadLines(LicensesFile).Select(line => new LicenseInfo(line)).ToList();
        }

        public static bool TryAddToServerList(string serverName)
        {
            if (!s_serverNamePattern.IsMatch(serverName))
            {
                return false;
            }

            if (!s_servers.Contains(serverName, StringComparer.OrdinalIgnoreCase))
            {
                s_servers.Add(serverName);
                WriteLines(ServersFile, s_servers);
            }
            return true;
        }

        public static bool TryRemoveFromServerList(string serverName)
        {
            var removed = s_servers.RemoveAll(server => string.Equals(server, serverName, StringComparison.OrdinalIgnoreCase)) > 0;
            if (removed)
            {
                WriteLines(ServersFile, s_servers);
            }
            return removed;
        }

        public static void ClearServerList()
        {
            s_servers.Clear();
            WriteLines(ServersFile, s_servers);
        }

        public static void AddBlockedPackage(string serverName, string packageName)
        {
            var entry = serverName + " " + packageName;
            if (!s_blockedPackages.Contains(entry))
            {
                s_blockedPackages.Add(entry);
                WriteLines(BlockedPackagesFile, s_blockedPackages);
            }
        }

        public static void RemoveBlockedPackage(string serverName, string packageName)
        {
            if (!s_blockedPackages.Remove(serverName + " " + packageName))
            {
                throw new InvalidOperationException(packageName + " is not blocked on " + serverName + ".");
            }
            WriteLines(BlockedPackagesFile, s_blockedPackages);
        }

        public static void SetDiskOnly(bool diskOnly)
        {
            SetSetting("diskonly", diskOnly.ToString(CultureInfo.InvariantCulture));
        }

        public static void SetBypassGuestRestriction(bool bypassGuestRestriction)
        {
            SetSetting("bypassguestrestriction", bypassGuestRestriction.ToString(CultureInfo.InvariantCulture));
        }

        public static void EnableLogging(int days)
        {
            EnableLogging(DateTime.Now.AddDays(days));
        }

        // DateTime.MinValue turns logging off.
        public static void EnableLogging(DateTime loggingEnd)
        {
            SetSetting(LoggingEndSetting, loggingEnd.ToString("o", CultureInfo.InvariantCulture));
        }

        public static List<LicenseInfo> GetLicenseInfosFromCheckoutRequests(IEnumerable<CheckoutRequest> checkoutRequests)
        {
            return s_licenses.Where(license => checkoutRequests.Any(request =>
                string.Equals(request.Name, license.Name, StringComparison.OrdinalIgnoreCase) && request.Version == license.Version)).ToList();
        }

        public static List<LicenseInfo> GetLicenseInfosFromAllActivatableLicenses()
        {
            return s_licenses.Where(license => !license.Activated).ToList();
        }

        public static void DeactivateLicensePackage(string packageName, Version? version)
        {
            var licenses = s_licenses.Where(license => license.Activated &&
                string.Equals(license.Name, packageName, StringComparison.OrdinalIgnoreCase) &&
                (version == null || license.Version == version)).ToList();
            if (licenses.Count == 0)
            {
                throw new InvalidOperationException("No activated license matches " + packageName + ".");
            }

            licenses.ForEach(license => license.Activated = false);
            WriteLines(LicensesFile, s_licenses.Select(license => license.ToString()));
        }

        public static List<Tuple<string, ApplyActivationCodeStatus>> ApplyActivationCodes(
            IEnumerable<string> activationCodes,
            SourceOfActivation sourceOfActivation,
            TypeOfActivation typeOfActivation)
        {
            return activationCodes.Select(code => Tuple.Create(code, ApplyActivationCodeStatus.ActivationCodeError)).ToList();
        }

        internal static void SetSerialNumber(string name, Version version, string serialNumber)
        {
            s_serialNumbers[name + " " + version] = serialNumber;
            WriteSettings(SerialNumbersFile, s_serialNumbers);
        }

        private static void SetSetting(string name, string value)
        {
            s_settings[name] = value;
            WriteSettings(SettingsFile, s_settings);
        }

        private static List<string> ReadLines(string fileName)
        {
            var path = Path.Combine(DataFolder, fileName);
            return File.Exists(path)
                ? File.ReadAllLines(path).Where(line => line.Trim().Length > 0).ToList()
                : new List<string>();
        }

        private static void WriteLines(string fileName, IEnumerable<string> lines)
        {
            Directory.CreateDirectory(DataFolder);
            File.WriteAllLines(Path.Combine(DataFolder, fileName), lines);
        }

        // name=value, one a line.
        private static Dictionary<string, string> ReadSettings(string fileName)
        {
            return ReadLines(fileName).Select(line => line.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair[1]);
        }

        private static void WriteSettings(string fileName, Dictionary<string, string> settings)
        {
            WriteLines(fileName, settings.Select(setting => setting.Key + "=" + setting.Value));
        }
    }
}
