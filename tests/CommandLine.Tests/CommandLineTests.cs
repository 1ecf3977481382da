/*
 * Runs the command-line program end to end through Program.Main with standard output and error
 * captured, then checks the return code, the printed text and the plain text files left in a
 * temporary data folder. The constructor points LICENSE_MANAGER_DATA at that folder, the variable
 * LicensingEngine.Initialize reads to choose where it keeps its files. Dispose undoes what a test
 * may change: the UI culture, the variable and the folder. Several tests make successive runs on
 * one folder, so each run sees what the previous one wrote, such as a logging end date or a server
 * list.
 */
using System;
using System.Globalization;
using System.IO;
using Xunit;

// The tests share the console, the environment and the engine's static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NationalInstruments.LicenseManagement.CommandLine.Tests
{
    // Each test runs the program from its start against the engine stand-in, on a data folder of its own.
    public sealed class CommandLineTests : IDisposable
    {
        /// <summary>
        /// The line a failing run writes to standard error; the error theory expects it exactly
        /// when the return code is nonzero, and an empty error stream otherwise.
        /// </summary>
        private const string Unsuccessful = "The command did not complete successfully.";

        /// <summary>
        /// xUnit builds a new instance of the class for each test, so every test gets a fresh empty
        /// folder and no test sees files another wrote.
        /// </summary>
        private readonly string _dataFolder = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// Captured when the test class is built, before any /locale run can change the current UI
        /// culture, so Dispose can put it back for later tests.
        /// </summary>
        private readonly CultureInfo _uiCulture = CultureInfo.CurrentUICulture;

        public CommandLineTests()
        {
            // LicensingEngine.Initialize falls back to LicenseManager under local application data
            // only when this is null or empty, so setting it keeps every run's files inside
            // _dataFolder.
            Environment.SetEnvironmentVariable("LICENSE_MANAGER_DATA", _dataFolder);
        }

        public void Dispose()
        {
            CultureInfo.CurrentUICulture = _uiCulture;
            // Reset to null, the default, so a culture set for new threads does not carry into
            // later tests; only the current culture was saved above.
            CultureInfo.DefaultThreadCurrentUICulture = null;
            Environment.SetEnvironmentVariable("LICENSE_MANAGER_DATA", null);
            // The recursive delete also removes LicenseManager.log and any other file a run wrote
            // there.
            Directory.Delete(_dataFolder, true);
        }

        [Fact]
        public void Help_ShowsEveryEntry()
        {
            // Each flag is matched with a space on either side, so activate must appear as its own
            // entry and not only inside activateall.
            var (code, output, _) = Run("/help");

            Assert.Equal(0, code);
            foreach (var flag in new[] { "silent", "locale", "activate", "activateall", "addservers", "removeservers", "clearallservers",
                "enablelogging", "disablelogging", "exportcomputerid", "addblockedpackage", "removeblockedpackage", "help" })
            {
                Assert.Contains(" /" + flag + " ", output);
            }
            Assert.Contains("Arguments:", output);
        }

        [Fact]
        public void Locale_SetsTheCultureOrRefusesAnUnknownOne()
        {
            // /exportcomputerid gives the run a command after the option, and the confirmation
            // must come first in the output.
            var (code, output, _) = Run("/locale", "de-DE", "/exportcomputerid");
            Assert.Equal(0, code);
            Assert.StartsWith("Locale set to de-DE.", output);
            // Checked after Main returns, so the culture must still be set on this thread; Dispose
            // puts it back.
            Assert.Equal("de-DE", CultureInfo.CurrentUICulture.Name);

            (code, output, _) = Run("/locale", "not_a_culture!", "/exportcomputerid");
            // The output must equal the refusal line alone, so for an unknown locale no computer
            // ID follows it, yet the code is still 0.
            Assert.Equal(0, code);
            Assert.Equal("not_a_culture! is not a known locale." + Environment.NewLine, output);
        }

        [Fact]
        public void Silent_PrintsNothing()
        {
            var (code, output, _) = Run("/silent", "/addservers", "s1");

            Assert.Equal(0, code);
            Assert.Empty(output);
            Assert.Equal("s1", Data("servers.txt").Trim());
        }

        [Fact]
        public void Activate_RecordsSerialNumbersAndStartsTheWizard()
        {
            // A package request with a serial number and a family request whose name ends in
            // _YYMMDD with no version, in one run; only the package's serial number is stored,
            // under the key "PkgA 1.0.0" that LicensingEngine.SetSerialNumber builds from name and
            // Version.ToString.
            var (code, output, _) = Run("/activate", "/type", "package", "/name", "PkgA", "/version", "1.0.0", "/serialnumber", "SN1",
                "/type", "family", "/name", "OptimViewFamily_080000", "/productname", "Product", "/productversion", "2.0");

            Assert.Equal(0, code);
            // StartLicensingWizard answers Cancel in both of its overloads, and the expected
            // output is this single line with code 0.
            Assert.Equal("Activation was not completed." + Environment.NewLine, output);
            Assert.Equal("PkgA 1.0.0=SN1", Data("serialnumbers.txt").Trim());
        }

        [Fact]
        public void SilentActivate_IsRefusedAndLogged()
        {
            // A separate run turns logging on first; while loggingend is unset, Logger.Write
            // returns at once and LicenseManager.log is never created.
            Run("/enablelogging");

            var (code, output, _) = Run("/silent", "/activate", "/type", "package", "/name", "PkgA", "/version", "1.0.0", "/serialnumber", "SN1");

            Assert.Equal(0, code);
            Assert.Empty(output);
            // 010000 is Version.ToFlexString of 1.0.0, two digits each for 1, 0 and 0, the form
            // ActivationHandler.Activate writes after the user name.
            Assert.Contains("Activation refused for " + Environment.UserName + ": PkgA 010000", Data("LicenseManager.log"));
        }

        [Fact]
        public void InternalSilentActivate_RequestsTheInstalledLicenseAndIsRefused()
        {
            // The six-digit form 230100 is read by Version as 23, 1 and 0, equal to the 23.1.0
            // given below, and ToFlexString writes it back as 230100 in the log.
            Install("PkgC 230100 notactivated");
            Run("/enablelogging");

            var (code, output, _) = Run("/internalsilentactivate", "/type", "package", "/name", "PkgC", "/version", "23.1.0");

            Assert.Equal(0, code);
            Assert.Empty(output);
            Assert.Contains("PkgC 230100", Data("LicenseManager.log"));
        }

        [Fact]
        public void ActivateAll_StartsTheWizardOrRequestsEveryActivatableLicense()
        {
            // PkgA is the only license not yet activated, so it is the whole list
            // GetLicenseInfosFromAllActivatableLicenses returns.
            Install("PkgA 1.0.0 notactivated", "PkgB 2.0.0 activated");
            Run("/enablelogging");

            var (code, output, _) = Run("/activateall");
            Assert.Equal(0, code);
            Assert.Empty(output);
            // ActivationHandler.Activate logs "Activation refused" for each request it gets, so
            // this shows that the run without /silent sent no request there.
            Assert.DoesNotContain("refused", Data("LicenseManager.log"));

            (code, output, _) = Run("/silent", "/activateall", "/serialnumber", "SN9");
            // Logging is still on from the earlier run, since loggingend stays in settings.txt;
            // the silent run must request PkgA, logged as 010000, and never the activated PkgB.
            Assert.Equal(0, code);
            Assert.Contains("PkgA 010000", Data("LicenseManager.log"));
            Assert.DoesNotContain("PkgB", Data("LicenseManager.log"));
        }

        [Fact]
        public void Deactivate_TurnsMatchingLicensesBackOrFails()
        {
            // Two activated PkgA versions and an unactivated PkgB: the version narrows the first
            // deactivation to one line, while DeactivateLicensePackage throws when no activated
            // license matches, as happens for PkgB.
            Install("PkgA 1.0.0 activated", "PkgA 2.0.0 activated", "PkgB 1.0.0 notactivated");

            var (code, output, _) = Run("/deactivate", "/name", "PkgA", "/version", "1.0.0");
            Assert.Equal(0, code);
            Assert.Empty(output);
            // licenses.txt is rewritten from the whole in-memory list, so the untouched lines keep
            // their place and text.
            Assert.Equal(new[] { "PkgA 1.0.0 notactivated", "PkgA 2.0.0 activated", "PkgB 1.0.0 notactivated" }, DataLines("licenses.txt"));

            (code, output, _) = Run("/deactivate", "/name", "PkgB");
            // PkgB exists but is not activated, so with no version given nothing matches and the
            // run must fail with this code.
            Assert.Equal((int)CommandLineReturnCode.DeactivateLicensesError, code);
            Assert.Equal("These licenses could not be deactivated: PkgB" + Environment.NewLine, output);
        }

        [Fact]
        public void ApplyActivationCodes_RefusesEveryCode()
        {
            // LicensingEngine.ApplyActivationCodes gives ActivationCodeError for every code, so
            // both codes of the comma list must be reported and the run fails.
            var (code, output, error) = Run("/applyactivationcodes", "C1,C2");

            Assert.Equal((int)CommandLineReturnCode.ApplyActivationCodesError, code);
            Assert.Equal("These activation codes could not be applied: C1, C2" + Environment.NewLine, output);
            Assert.Equal(Unsuccessful + Environment.NewLine, error);
        }

        [Fact]
        public void Servers_AreAddedRemovedAndCleared()
        {
            // A value that starts with a comma continues the list before it, so this adds s1,
            // 27000@s2 and s3; 27000@s2 passes the server pattern as port@host.
            var (code, output, _) = Run("/addservers", "s1,27000@s2", ",s3");
            Assert.Equal(0, code);
            Assert.DoesNotContain("Could not", output);
            Assert.Equal(new[] { "s1", "27000@s2", "s3" }, DataLines("servers.txt"));

            (code, output, _) = Run("/removeservers", "s1", ",s3");
            Assert.Equal(0, code);
            // Each removed server is reported on its own line, in the order given.
            Assert.Equal("Removed server s1." + Environment.NewLine + "Removed server s3." + Environment.NewLine, output);
            Assert.Equal(new[] { "27000@s2" }, DataLines("servers.txt"));

            (code, output, _) = Run("/clearallservers");
            Assert.Equal(0, code);
            Assert.Equal("Removed all license servers." + Environment.NewLine, output);
            Assert.Empty(DataLines("servers.txt"));

            (code, output, _) = Run("/addservers", "bad name");
            // The space fails the server name pattern, so TryAddToServerList returns false before
            // writing, servers.txt stays empty and the run must return ParseError.
            Assert.Equal((int)CommandLineReturnCode.ParseError, code);
            Assert.StartsWith("Could not add server \"bad name\".", output);
            Assert.Empty(DataLines("servers.txt"));
        }

        [Fact]
        public void BlockedPackages_AreBlockedAndUnblocked()
        {
            var (code, output, _) = Run("/addblockedpackage", "srv", "pkg");
            Assert.Equal(0, code);
            Assert.Equal("Blocked package pkg on server srv." + Environment.NewLine, output);
            // AddBlockedPackage stores each block as one "server package" line.
            Assert.Equal(new[] { "srv pkg" }, DataLines("blockedpackages.txt"));

            (code, output, _) = Run("/removeblockedpackage", "srv", "pkg");
            Assert.Equal(0, code);
            Assert.Empty(DataLines("blockedpackages.txt"));

            (code, output, _) = Run("/removeblockedpackage", "srv", "pkg");
            // The package is no longer listed, so RemoveBlockedPackage throws, and the run must
            // return ParseError with this message.
            Assert.Equal((int)CommandLineReturnCode.ParseError, code);
            Assert.StartsWith("Could not unblock the package.", output);

            (code, output, _) = Run("/addblockedpackage", "srv", "p1", ",p2");
            // The comma continuation pairs each extra package with the same server, giving one
            // "srv p1" and one "srv p2" line.
            Assert.Equal(0, code);
            Assert.Equal("Blocked package p1 on server srv." + Environment.NewLine + "Blocked package p2 on server srv." + Environment.NewLine, output);
            Assert.Equal(new[] { "srv p1", "srv p2" }, DataLines("blockedpackages.txt"));

            (code, output, _) = Run("/removeblockedpackage", "srv", "p1", ",p2");
            Assert.Equal(0, code);
            Assert.Empty(DataLines("blockedpackages.txt"));
        }

        [Fact]
        public void DiskOnlyAndBypassGuestRestriction_AreStored()
        {
            // 1 and false are accepted, and the values are stored through bool.ToString, so they
            // come back as True and False.
            var (code, output, _) = Run("/diskonly", "1", "/bypassguestrestriction", "false");

            Assert.Equal(0, code);
            Assert.Equal("Disk only set to True." + Environment.NewLine + "Bypass guest restriction set to False." + Environment.NewLine, output);
            Assert.Equal(new[] { "diskonly=True", "bypassguestrestriction=False" }, DataLines("settings.txt"));
        }

        [Fact]
        public void Logging_IsEnabledForDaysOrDisabled()
        {
            var (code, output, _) = Run("/enablelogging");
            Assert.Equal(0, code);
            // With no number /enablelogging uses 7 days.
            Assert.Equal("Logging enabled for 7 days." + Environment.NewLine, output);

            (code, output, _) = Run("/enablelogging", "3");
            Assert.Equal(0, code);
            Assert.Equal("Logging enabled for 3 days." + Environment.NewLine, output);
            // loggingend is stored in round-trip form; the days left are measured after the run,
            // so they fall just under 3, hence the range 2.99 to 3.
            var days = (DateTime.Parse(DataLines("settings.txt")[0].Substring("loggingend=".Length), CultureInfo.InvariantCulture) - DateTime.Now).TotalDays;
            Assert.InRange(days, 2.99, 3);

            (code, output, _) = Run("/disablelogging");
            Assert.Equal(0, code);
            Assert.Equal("Logging disabled." + Environment.NewLine, output);
            // Disabling stores DateTime.MinValue under the same key, replacing the earlier end
            // date, so one line remains and Logger.Write treats it as already past.
            Assert.Equal(new[] { "loggingend=0001-01-01T00:00:00.0000000" }, DataLines("settings.txt"));
        }

        [Fact]
        public void ExportComputerId_IsTheSameEachRun()
        {
            // ComputerId hashes /etc/machine-id, or the machine name when that file is absent, so
            // two runs on one machine give the same text.
            var (code, output, _) = Run("/exportcomputerid");

            Assert.Equal(0, code);
            Assert.NotEmpty(output.Trim());
            Assert.Equal(output, Run("/exportcomputerid").Output);
        }

        /// <summary>
        /// Each case gives the expected return code, a fragment of the output, then the arguments;
        /// some mistakes only print a message and return 0, while others return 1 and also write
        /// the Unsuccessful line to standard error.
        /// </summary>
        [Theory]
        [InlineData(1, "Invalid flag: /nosuchflag", "/nosuchflag")]
        [InlineData(1, "/silent must be the first argument.", "/exportcomputerid", "/silent")]
        [InlineData(0, "No name was given", "/activate", "/type", "package", "/version", "1.0.0")]
        [InlineData(0, "No type was given", "/activate", "/name", "P", "/version", "1.0.0")]
        [InlineData(0, "No version was given", "/activate", "/type", "package", "/name", "P")]
        [InlineData(0, "A version must be", "/activate", "/type", "package", "/name", "P", "/version", "1.x")]
        [InlineData(0, "The family name Fam must end in _YYMMDD", "/activate", "/type", "family", "/name", "Fam")]
        [InlineData(1, "It takes no /serialnumber.", "/internalsilentactivate", "/type", "package", "/name", "P", "/version", "1.0.0", "/serialnumber", "S")]
        [InlineData(0, "A comma may only continue", "/exportcomputerid", ",x")]
        [InlineData(1, "Invalid parameter: p2", "/addblockedpackage", "srv", "p1", "p2")]
        [InlineData(1, "/diskonly takes true, false, 1 or 0.", "/diskonly", "maybe")]
        [InlineData(1, "/bypassguestrestriction takes true, false, 1 or 0.", "/bypassguestrestriction", "yes")]
        [InlineData(0, "\"x\" is not a number of days.", "/enablelogging", "x")]
        public void Errors_PrintTheirMessage(int expectedCode, string message, params string[] args)
        {
            var (code, output, error) = Run(args);

            Assert.Equal(expectedCode, code);
            Assert.Contains(message, output);
            // A bad argument must not also produce the wizard's cancel line that a valid /activate
            // run prints.
            Assert.DoesNotContain("Activation was not completed.", output);
            Assert.Equal(expectedCode == 0 ? string.Empty : Unsuccessful + Environment.NewLine, error);
        }

        /// <summary>
        /// Swaps fresh writers in for Console.Out and Console.Error around Program.Main and
        /// restores the old ones in finally, so a throwing Main cannot leave later test output
        /// captured; the named tuple lets callers write Run(...).Output.
        /// </summary>
        private (int Code, string Output, string Error) Run(params string[] args)
        {
            var (stdout, stderr) = (Console.Out, Console.Error);
            var output = new StringWriter();
            var error = new StringWriter();
            Console.SetOut(output);
            Console.SetError(error);
            try
            {
                return (Program.Main(args), output.ToString(), error.ToString());
            }
            finally
            {
                Console.SetOut(stdout);
                Console.SetError(stderr);
            }
        }

        private void Install(params string[] licenses)
        {
            // Lines follow the form LicenseInfo parses, "name version activated" or "name version
            // notactivated", and are written before any run reads licenses.txt.
            File.WriteAllLines(Path.Combine(_dataFolder, "licenses.txt"), licenses);
        }

        private string Data(string fileName)
        {
            var path = Path.Combine(_dataFolder, fileName);
            // A file no run wrote reads as empty, so Assert.Empty and Assert.DoesNotContain can
            // check it without throwing.
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }

        private string[] DataLines(string fileName)
        {
            // Splits on Environment.NewLine, the ending File.WriteAllLines writes, and drops empty
            // entries, so an emptied file gives an empty array.
            return Data(fileName).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
