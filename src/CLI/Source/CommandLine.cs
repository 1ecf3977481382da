/*
 * Parses command-line arguments in a single pass and then runs the licensing operations they ask
 * for. These are activation (through the wizard or silently), activate-all, deactivation and
 * applying activation codes, plus settings applied at once: server lists, blocked packages,
 * disk-only mode, guest bypass and logging. ParseAndExecute reads each argument once, and each
 * flag either acts at once, records a command in ExecutionFlags, or sets ParserState so the next
 * argument is read as its value. Per-item activation and deactivation values build up in pending
 * fields and are moved into _activationInfos and _deactivationInfos. After the loop it enables
 * logging, deactivates, activates and applies codes in that order, and shows help with ParseError
 * if the arguments did not resolve.
 */
using NationalInstruments.LicenseManagement.Activation;
using NationalInstruments.LicenseManagement.ClientInteraction;
using NationalInstruments.LicenseManagement.Engine;
using NationalInstruments.LicenseManagement.Engine.Common;
using NationalInstruments.LicenseManagement.EngineInterface;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Version = NationalInstruments.LicenseManagement.ClientInteraction.Version;

namespace NationalInstruments.LicenseManagement.CommandLine
{
    /// <summary>
    /// Parse results live in instance fields, and only _executionFlags is reset when
    /// ParseAndExecute starts, so collected lists and settings would carry over between runs on one
    /// instance; Execute creates a fresh instance per call.
    /// </summary>
    internal class CommandLine
    {
        #region Private Data Members

        /// <summary>
        /// One complete activation item built from the type, name, version and serial-number
        /// values; instances are created only by AggregateActivationInformation, after the pending
        /// values pass IsInvalidActivationState.
        /// </summary>
        private struct ActivationInfo
        {
            /// <summary>
            /// Chaining to this() zero-initializes the struct first, which C# struct rules require
            /// before auto-property setters can be called in a constructor.
            /// </summary>
            public ActivationInfo(string activationName, string activationVersion, string activationSerialNumber, ActivationType activationType) : this()
            {
                ActivationName = activationName;
                ActivationVersion = activationVersion;
                ActivationSerialNumber = activationSerialNumber;
                ActivationType = activationType;
            }

            public string ActivationName { get; private set; }
            public string ActivationVersion { get; private set; }
            public string ActivationSerialNumber { get; private set; }
            public ActivationType ActivationType { get; private set; }
        }

        /// <summary>
        /// One package to deactivate; a null Version means only the name is passed to
        /// LicensingEngine.DeactivateLicensePackage.
        /// </summary>
        private struct DeactivationInfo
        {
            public DeactivationInfo(string packageName, Version? version)
            {
                PackageName = packageName;
                Version = version;
            }

            public string PackageName { get; }

            public Version? Version { get; }

            /// <summary>
            /// Used to list failed deactivations: the name alone when Version is null (an empty
            /// string if the name is null too), otherwise the name, an equals sign and the
            /// version's string form.
            /// </summary>
            public override string ToString()
            {
                return Version == null
                    ? PackageName ?? string.Empty
                    : $"{PackageName}={Version}";
            }
        }

        /// <summary>
        /// None means no type value has been read yet; IsInvalidActivationState rejects it and
        /// IsActivationFlagSet treats it as unset.
        /// </summary>
        private enum ActivationType
        {
            None,
            Package,
            Family,
            Component
        }

        /// <summary>
        /// Tracks which positional value the add and remove blocked-package commands expect next:
        /// first the server name, then the package name, then None once both are consumed.
        /// </summary>
        private enum BlockedPackage
        {
            None,
            ServerName,
            Package
        }

        /// <summary>
        /// Bit flags so several commands can be combined in one run; each command flag ORs its bit
        /// in, and the steps after parsing test each bit separately.
        /// </summary>
        [Flags]
        internal enum ExecutionFlags
        {
            None = 0,
            Activate = 1 << 0,
            ActivateAll = 1 << 1,
            InternalSilentActivate = 1 << 2,
            ApplyActivationCodes = 1 << 3,
            Deactivate = 1 << 4
        }

        /// <summary>
        /// Names the value that the next non-flag argument will fill; None means nothing is
        /// pending, so a plain argument is an error and a leading slash or dash is read as a flag.
        /// </summary>
        private enum ParserState
        {
            None,
            Locale,
            ActivationType,
            ActivationName,
            ActivationVersion,
            ActivationSerialNumber,
            ApplyActivationCodes,
            AddServers,
            RemoveServers,
            DiskOnly,
            BypassGuestRestriction,
            EnableLogging,
            AddBlockedPackage,
            RemoveBlockedPackage,
            ProductName,
            ProductVersion,
            DeactivationName,
            DeactivationVersion
        }

        /// <summary>
        /// Used when logging is enabled and no integer duration was parsed.
        /// </summary>
        internal const int DefaultLoggingDurationInDays = 7;
        /// <summary>
        /// Written into the pending serial-number field when internal silent activation is the
        /// first argument; the serial-number flag is refused in that mode, so the user cannot
        /// replace it.
        /// </summary>
        private const string _internalActivationSerialNumber = "<INTERNAL_SERIAL_NUMBER>";
        /// <summary>
        /// Version 0.0.0 is the marker for an absent or rejected version; the validation checks
        /// compare against it with ==.
        /// </summary>
        private static readonly Version _invalidVersion = new Version(0, 0, 0);
        /// <summary>
        /// Passed to the silent activation requests, the Activate wizard call and
        /// ApplyActivationCodes; the activate-all wizard call takes no source.
        /// </summary>
        private static readonly SourceOfActivation _sourceOfActivation = SourceOfActivation.Phone;

        /// <summary>
        /// Reset at the start of ParseAndExecute; command flags OR their bits into it and the steps
        /// after the loop read it.
        /// </summary>
        private ExecutionFlags _executionFlags = ExecutionFlags.None;
        private bool _bypassGuestRestriction;
        private bool _diskOnly;
        private bool _enableLogging;
        /// <summary>
        /// Set only when the silent flag is the first argument; it suppresses WriteToConsole output
        /// and sends activation through direct requests instead of the wizard.
        /// </summary>
        private bool _isSilent;
        /// <summary>
        /// Null until a duration value is parsed; after the loop a null value is replaced by
        /// DefaultLoggingDurationInDays.
        /// </summary>
        private int? _enableLoggingDuration;
        /// <summary>
        /// Pending activation values, filled by value arguments and moved into _activationInfos by
        /// AggregateActivationInformation, which then clears them back to these defaults.
        /// </summary>
        private ActivationType _activationType = ActivationType.None;
        private string _activationName = string.Empty;
        private string _activationSerialNumber = string.Empty;
        private string _activationVersion = string.Empty;
        /// <summary>
        /// Backing field for the lazily created Client property.
        /// </summary>
        private ClientInteraction.Client _client;
        /// <summary>
        /// Pending deactivation values, moved into _deactivationInfos by
        /// TryAggregateDeactivationInformation when a repeated name or version flag or the end of
        /// parsing is reached.
        /// </summary>
        private string _deactivationName = string.Empty;
        private string _deactivationVersion = string.Empty;
        private List<DeactivationInfo> _deactivationInfos = new List<DeactivationInfo>();
        /// <summary>
        /// Codes from the apply-activation-codes value after splitting on commas;
        /// ApplyActivationCodes sends them all in one call after parsing.
        /// </summary>
        private List<string> _activationCodes = new List<string>();
        /// <summary>
        /// Package name for a block or unblock command; cleared after each attempt so a comma
        /// continuation must give a new one.
        /// </summary>
        private string _packageName = string.Empty;
        private string _productName = string.Empty;
        private string _productVersion = string.Empty;
        /// <summary>
        /// Shared by the server-list commands and the blocked-package commands; for blocked
        /// packages it is kept after an attempt, so comma-continued package names reuse the same
        /// server.
        /// </summary>
        private string _serverName = string.Empty;
        /// <summary>
        /// Validated activation items in command-line order; Activate and
        /// GetPackageActivationRequests iterate them.
        /// </summary>
        private List<ActivationInfo> _activationInfos = new List<ActivationInfo>();

        #endregion

        #region Construction

        internal CommandLine()
        {
            // Sets UTF-8 as the console output encoding before any localized message is written.
            Console.OutputEncoding = System.Text.Encoding.UTF8;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Starts at the enum's default value; ApplyActivationCodes and DeactivateLicenses set
        /// their own error codes, and ParseAndExecute sets ParseError last, so a parse error
        /// replaces them.
        /// </summary>
        public CommandLineReturnCode ReturnCode { get; private set; }

        /// <summary>
        /// Created on first access with the current UI culture. The locale flag must come first, so
        /// a culture it sets is already in place when the client is created.
        /// </summary>
        private ClientInteraction.Client Client
        {
            get
            {
                if (_client == null)
                {
                    _client = ClientInteraction.Client.CreateClient(CultureInfo.CurrentUICulture);
                }
                return _client;
            }
        }

        #endregion

        #region Public Functions

        /// <summary>
        /// Each call gets a fresh instance, so no parse state carries over. Any code other than
        /// Success gets the same localized failure message; the specific reason is in the console
        /// output and the returned code.
        /// </summary>
        public static CommandLineReturnCode Execute(string[] args, out string failureMessage)
        {
            var commandLine = new CommandLine();
            var commandLineResult = commandLine.ParseAndExecute(args);
            failureMessage = commandLineResult == CommandLineReturnCode.Success
                ? string.Empty
                : Localizer.GetString("Error.UnsuccessfulExecution");
            return commandLineResult;
        }

        #endregion

        #region Private Functions

        /// <summary>
        /// Runs after parsing. For Activate or InternalSilentActivate it first aggregates the
        /// still-pending values, since no later flag aggregated the last item, then activates only
        /// when there is no parse error and the items are valid. For ActivateAll alone it does not
        /// aggregate: HasValidActivationInformation returns true there, so parseError alone
        /// decides, and the pending values are reset afterwards. If Activate and ActivateAll are
        /// both set, the first branch runs, and DoActivation still chooses ActivateAll.
        /// </summary>
        internal void DoActivationIfValidActivateFlags(
            ExecutionFlags executionFlags,
            bool parseError,
            Action aggregateActivationInformation,
            Action doActivation)
        {
            if (executionFlags.HasFlag(ExecutionFlags.Activate) ||
                executionFlags.HasFlag(ExecutionFlags.InternalSilentActivate))
            {
                aggregateActivationInformation();
                if (!parseError && HasValidActivationInformation())
                {
                    doActivation();
                }
            }
            else if (executionFlags.HasFlag(ExecutionFlags.ActivateAll))
            {
                if (!parseError && HasValidActivationInformation())
                {
                    doActivation();
                }
                ResetActivationInformation();
            }
        }

        /// <summary>
        /// Builds the user info for internal silent activation from the current user and domain
        /// names and a localized organization string; the first constructor argument is empty and
        /// the last is null.
        /// </summary>
        private static UserInfo CreateInternalUserInfo()
        {
            var userName = Environment.UserName;
            var domainName = Environment.UserDomainName;
            var organization = Localizer.GetString("InternalUser.Organization");

            return new UserInfo(
                    string.Empty,
                    userName,
                    domainName,
                    organization,
                    null);
        }

        /// <summary>
        /// Takes the text after the last underscore as the family version; with no underscore,
        /// LastIndexOf gives -1, so the whole name is used. The suffix must be exactly six
        /// characters with no dot, so a name ending in _1.2.34 (suffix 1.2.34 contains dots) or
        /// _abc (three characters) returns the invalid version.
        /// </summary>
        private static Version GetFamilyVersion(string familyName)
        {
            var familyVersion = familyName.Substring(familyName.LastIndexOf("_", StringComparison.Ordinal) + 1);

            if (familyVersion.Length != 6 || familyVersion.Contains("."))
            {
                return _invalidVersion;
            }

            var parseVersion = new Version(familyVersion);

            // A suffix that builds to 0.0.0 is returned as the shared marker instance, so callers'
            // == checks against _invalidVersion match it.
            if (parseVersion.Major == 0 && parseVersion.Minor == 0 && parseVersion.Tiny == 0)
            {
                return _invalidVersion;
            }

            return parseVersion;
        }

        /// <summary>
        /// Collects the original request of every package result whose status is not the enum's
        /// default value, so ActivateSilently can re-send them; a null result or null result list
        /// gives an empty list.
        /// </summary>
        private static List<PackageActivationRequest> CreatePackageActivationRequestForFailedProducts(
            ActivationResult activationResult)
        {
            var failedActivationRequests = new List<PackageActivationRequest>();
            if (activationResult?.PackageActivationResults != null)
            {
                foreach (var packageActivationResult in activationResult.PackageActivationResults)
                {
                    if (packageActivationResult.PackageActivationResultStatus != default(PackageActivationResultStatus))
                    {
                        failedActivationRequests.Add(packageActivationResult.PackageActivationRequest);
                    }
                }
            }
            return failedActivationRequests;
        }

        /// <summary>
        /// Returns null for a null or empty name or one that CultureInfo does not recognize;
        /// CultureNotFoundException is swallowed so the caller reports the error itself.
        /// </summary>
        private static CultureInfo GetCultureFromLocale(string locale)
        {
            if (!string.IsNullOrEmpty(locale))
            {
                try
                {
                    return new CultureInfo(locale);
                }
                catch (CultureNotFoundException)
                { }
            }

            return null;
        }

        /// <summary>
        /// Returns true and prints the first problem it finds. The checks run in this order:
        /// missing name, missing type, missing version for Package or Component, a version that
        /// builds to 0.0.0, and for Family with no version a name whose suffix GetFamilyVersion
        /// rejects. A Family with an explicit version skips the name-suffix check.
        /// </summary>
        private bool IsInvalidActivationState(string activationRequestName, string activationRequestVersion, ActivationType activationRequestType)
        {
            if (string.IsNullOrEmpty(activationRequestName))
            {
                WriteToConsole("Error.NoName");
                return true;
            }

            if (activationRequestType == ActivationType.None)
            {
                WriteToConsole("Error.NoType");
                return true;
            }

            if (activationRequestType == ActivationType.Package || activationRequestType == ActivationType.Component)
            {
                if (string.IsNullOrEmpty(activationRequestVersion))
                {
                    WriteToConsole("Error.NoVersion");
                    return true;
                }
            }

            // Applies to every type. An empty version passes here only for Family, because the
            // check above already requires a version for Package and Component.
            if (!string.IsNullOrEmpty(activationRequestVersion) && new Version(activationRequestVersion) == _invalidVersion)
            {
                WriteToConsole("Error.IncorrectVersonFormat");
                return true;
            }

            if (activationRequestType == ActivationType.Family && string.IsNullOrEmpty(activationRequestVersion) && GetFamilyVersion(activationRequestName) == _invalidVersion)
            {
                WriteToConsole("Error.IncorrectFamilyName", activationRequestName);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Silent mode suppresses every message sent through here; with no arguments the resource
        /// string is printed as it is, otherwise it is formatted with the arguments.
        /// </summary>
        private void WriteToConsole(string localizedResourceStringName, params string[] arguments)
        {
            if (_isSilent)
            {
                return;
            }

            if (arguments == null || arguments.Length == 0)
            {
                Console.WriteLine(Localizer.GetString(localizedResourceStringName));
            }
            else
            {
                Console.WriteLine(Localizer.GetFormattedString(localizedResourceStringName, arguments));
            }
        }

        /// <summary>
        /// Prints name, version and status for each package result, with each label padded to the
        /// longest label plus one so the values line up; labels of 4, 7 and 6 characters give a
        /// width of 8. These lines use Console.WriteLine directly, so silent mode does not hide
        /// them.
        /// </summary>
        private void WriteActivationResultsToConsole(ActivationResult result)
        {
            // A null result and an empty result list print the same no-results message.
            if (result == null || !result.PackageActivationResults.Any())
            {
                WriteToConsole("Activate.NoResults");
                return;
            }

            // Output the individual results
            var packageActivationResults = new List<PackageActivationResult>();
            foreach (var packageActivationResult in result.PackageActivationResults)
            {
                packageActivationResults.Add(packageActivationResult);
            }

            var nameLabel = Localizer.GetString("ActivationResultsOutput.PackageName");
            var versionLabel = Localizer.GetString("ActivationResultsOutput.PackageVersion");
            var statusLabel = Localizer.GetString("ActivationResultsOutput.PackageStatus");
            int maxLength = Math.Max(nameLabel.Length, versionLabel.Length);
            maxLength = Math.Max(maxLength, statusLabel.Length) + 1;

            foreach (var packageActivationResult in packageActivationResults)
            {
                var packageActivationRequest = packageActivationResult.PackageActivationRequest;
                var packageActivationResultStatus = packageActivationResult.PackageActivationResultStatus;

                Console.WriteLine(nameLabel.PadRight(maxLength) + packageActivationRequest.PackageName);
                Console.WriteLine(versionLabel.PadRight(maxLength) + packageActivationRequest.PackageVersion);
                Console.WriteLine(statusLabel.PadRight(maxLength) + packageActivationResultStatus.ToString());
            }

            // The overall status line appears only for two or more results.
            if (packageActivationResults.Count > 1)
            {
                var activationResultStatus = result.Status;
                Console.WriteLine(Localizer.GetFormattedString("ActivationResultsOutput.OverallStatus", activationResultStatus.ToString()));
            }
        }

        /// <summary>
        /// Clears only the pending activation values; items already in _activationInfos are kept.
        /// </summary>
        private void ResetActivationInformation()
        {
            _activationName = string.Empty;
            _activationVersion = string.Empty;
            _activationSerialNumber = string.Empty;
            _activationType = ActivationType.None;
        }

        /// <summary>
        /// Validates the pending values and, if valid, appends them as one ActivationInfo. The
        /// values are cleared either way, so the next item starts empty. Invalid values are dropped
        /// after their error is printed and never reach _activationInfos.
        /// </summary>
        private void AggregateActivationInformation()
        {
            if (IsInvalidActivationState(_activationName, _activationVersion, _activationType))
            {
                ResetActivationInformation();
                return;
            }

            var activationInfo = new ActivationInfo(_activationName,
                                                    _activationVersion,
                                                    _activationSerialNumber,
                                                    _activationType);
            _activationInfos.Add(activationInfo);

            ResetActivationInformation();
        }

        /// <summary>
        /// Checks only when Activate or InternalSilentActivate is set and otherwise returns true.
        /// Items in _activationInfos already passed the same checks when added, so the empty list
        /// is what fails here, for example when an activate command's only item was invalid and
        /// dropped. On failure it shows help for the internal silent flag if that is set, otherwise
        /// for the activate flag.
        /// </summary>
        private bool HasValidActivationInformation()
        {
            if (_executionFlags.HasFlag(ExecutionFlags.Activate) || _executionFlags.HasFlag(ExecutionFlags.InternalSilentActivate))
            {
                var invalidState = _activationInfos.Count == 0;

                foreach (var activationRequest in _activationInfos)
                {
                    if (IsInvalidActivationState(activationRequest.ActivationName, activationRequest.ActivationVersion, activationRequest.ActivationType))
                    {
                        invalidState = true;
                        break;
                    }
                }

                if (invalidState)
                {
                    var activationFlag = _executionFlags.HasFlag(ExecutionFlags.InternalSilentActivate)
                        ? CommandLineOptions.InternalSilentActivateFlag
                        : CommandLineOptions.ActivateFlag;
                    CommandLineHelp.ShowHelp(activationFlag);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reports whether the pending field that this flag fills already has a value.
        /// ParseAndExecute uses this to find where a new item starts: a flag whose field is already
        /// taken means the previous item is complete. Any flag other than type, name, version or
        /// serial number returns false.
        /// </summary>
        private bool IsActivationFlagSet(string flag)
        {
            if (flag.Equals(CommandLineOptions.TypeFlag))
            {
                return _activationType != ActivationType.None;
            }

            if (flag.Equals(CommandLineOptions.NameFlag))
            {
                return !string.IsNullOrEmpty(_activationName);
            }

            if (flag.Equals(CommandLineOptions.VersionFlag))
            {
                return !string.IsNullOrEmpty(_activationVersion);
            }

            if (flag.Equals(CommandLineOptions.SerialNumberFlag))
            {
                return !string.IsNullOrEmpty(_activationSerialNumber);
            }

            return false;
        }

        /// <summary>
        /// Calls Client.UpdateSerialNumbers before either path. ActivateAll is checked first, so it
        /// takes precedence when both it and Activate are set.
        /// </summary>
        private void DoActivation()
        {
            ClientInteraction.Client.UpdateSerialNumbers();

            if (_executionFlags.HasFlag(ExecutionFlags.ActivateAll))
            {
                ActivateAll();
                return;
            }

            Activate();
        }

        /// <summary>
        /// Silent or internal-silent runs send direct activation requests. Other runs turn each
        /// item into a checkout request and open the licensing wizard with the product name and
        /// version from the command line; a cancel or exit in the wizard prints the activation
        /// error. Any exception is caught, logged and reported with the internal or normal
        /// activation error, and ReturnCode is not changed.
        /// </summary>
        private void Activate()
        {
            try
            {
                if (_isSilent || _executionFlags.HasFlag(ExecutionFlags.InternalSilentActivate))
                {
                    var packageActivationRequests = GetPackageActivationRequests();
                    // The count is of built requests, not items: one Package item that resolves to
                    // two licenses gives two requests, and so Batch.
                    var typeOfActivation = packageActivationRequests.Count > 1
                        ? TypeOfActivation.Batch
                        : TypeOfActivation.Individual;
                    ActivateSilently(packageActivationRequests, typeOfActivation);
                }
                else
                {
                    var checkOutRequests = new List<CheckoutRequest>();

                    foreach (var activationInfo in _activationInfos)
                    {
                        checkOutRequests.Add(CreateCheckoutRequest(activationInfo));
                    }

                    // An absent product version becomes the 0.0.0 marker.
                    Version productVersion;
                    if (!string.IsNullOrEmpty(_productVersion))
                    {
                        productVersion = new Version(_productVersion);
                    }
                    else
                    {
                        productVersion = _invalidVersion;
                    }
                    var extraInfo = new CustomWizardInfo(WizardMode.Activation,
                                                            _productName,
                                                            productVersion,
                                                            DemoStartMode.Permanent);

                    Client.StartLicensingWizard(checkOutRequests,
                                                extraInfo,
                                                CultureInfo.CurrentUICulture,
                                                _sourceOfActivation,
                                                out WizardResponse response);

                    if (response.WizardAction == WizardAction.Cancel || response.WizardAction == WizardAction.Exit)
                    {
                        WriteToConsole("Error.Activation");
                    }
                }
            }
            catch (Exception e)
            {
                WriteToConsole(_executionFlags.HasFlag(ExecutionFlags.InternalSilentActivate) ? "Error.InternalActivation" : "Error.Activation");
                Logger.LogException(e.Message);
            }
        }

        /// <summary>
        /// Silent runs build a request for every activatable local license and send them with the
        /// ActivateAll activation type. Other runs open the wizard in its more-licenses mode with
        /// no checkout requests and ignore the response. Exceptions, including the not-logged-in
        /// InvalidOperationException from ActivateSilently, are logged and print the activate-all
        /// error.
        /// </summary>
        private void ActivateAll()
        {
            try
            {
                if (_isSilent)
                {
                    // Each request gets the current _activationSerialNumber. When only
                    // activate-all was requested, this runs before ResetActivationInformation, so
                    // it is the serial number given on the command line, or empty.
                    var packageActivationRequests = GetPackageActivationRequestsForAllLocalLicenses();
                    ActivateSilently(packageActivationRequests, TypeOfActivation.ActivateAll);
                    return;
                }
                else
                {
                    var customWizardInfo = new CustomWizardInfo(WizardMode.GetMoreLicensesRequest,
                                                                null,
                                                                default(ClientInteraction.Version),
                                                                DemoStartMode.Permanent);

                    Client.StartLicensingWizard(new List<CheckoutRequest>(),
                                                customWizardInfo,
                                                CultureInfo.CurrentUICulture,
                                                out WizardResponse wizardResponse);
                }
            }
            catch (Exception e)
            {
                WriteToConsole("Error.ActivateAll");
                Logger.LogException(e.Message);
            }
        }

        /// <summary>
        /// User info comes from the current user's environment for internal activation, otherwise
        /// from the account service; a silent run with no logged-in user prints an error and
        /// throws, and the calling Activate or ActivateAll catches it. Requests that have a serial
        /// number go first to the activation handler. Every request without one goes to the
        /// entitlement handler, whose result is not examined.
        /// </summary>
        private void ActivateSilently(
            IReadOnlyCollection<PackageActivationRequest> packageActivationRequests,
            TypeOfActivation typeOfActivation)
        {
            UserInfo userInfo = null;
            if (_executionFlags.HasFlag(ExecutionFlags.InternalSilentActivate))
            {
                userInfo = CreateInternalUserInfo();
            }
            else
            {
                var userAccountService = UserAccountServiceProvider.CreateUserAccountService();
                userInfo = userAccountService.CurrentUserInfo;
                if (_isSilent && !userAccountService.UserLoggedIn)
                {
                    WriteToConsole("Error.NotLoggedIn");
                    throw new InvalidOperationException();
                }
            }

            var packageActivationRequestsWithoutSerialNumbers = new List<PackageActivationRequest>();
            var packageActivationRequestsWithSerialNumbers = new List<PackageActivationRequest>();
            // A null or empty serial number sends a request to the entitlement path; two items,
            // one with a serial and one without, give one activation call and one entitlement
            // call.
            foreach (var packageActivationRequest in packageActivationRequests)
            {
                if (string.IsNullOrEmpty(packageActivationRequest.SerialNumber))
                {
                    packageActivationRequestsWithoutSerialNumbers.Add(packageActivationRequest);
                }
                else
                {
                    packageActivationRequestsWithSerialNumbers.Add(packageActivationRequest);
                }
            }

            ActivationResult packageActivationResult = null;
            if (packageActivationRequestsWithSerialNumbers.Count > 0)
            {
                var activationRequest = new ActivationRequest(userInfo,
                                                              packageActivationRequestsWithSerialNumbers,
                                                              _sourceOfActivation,
                                                              typeOfActivation);

                var packageActivationHandler = ActivationHandlerProvider.CreateActivationHandler();
                packageActivationResult = packageActivationHandler.Activate(activationRequest);
            }

            // When the overall status is not Succeeded, the packages that failed individually are
            // added to the entitlement batch and sent again through that handler.
            if (packageActivationResult != null && packageActivationResult.Status != ActivationResultStatus.Succeeded)
            {
                packageActivationRequestsWithoutSerialNumbers.AddRange(CreatePackageActivationRequestForFailedProducts(packageActivationResult));
            }

            if (packageActivationRequestsWithoutSerialNumbers.Count > 0)
            {
                var activationRequest = new ActivationRequest(userInfo,
                                                              packageActivationRequestsWithoutSerialNumbers,
                                                              _sourceOfActivation,
                                                              typeOfActivation);

                var entitlementHandler = ActivationHandlerProvider.CreateEntitlementHandler();
                entitlementHandler.Activate(activationRequest, null);
            }
        }

        /// <summary>
        /// Maps the item's type to a RequestType; items of type None never pass validation, so the
        /// ArgumentException branch is reached only if that rule is broken. A Family item with no
        /// version takes its version from the name suffix. When a serial number is present, it is
        /// registered on the client under the same name and version before the checkout request is
        /// built.
        /// </summary>
        private CheckoutRequest CreateCheckoutRequest(ActivationInfo activationInfo)
        {
            RequestType requestType;
            Version activationVersion = new Version(activationInfo.ActivationVersion);
            if (activationInfo.ActivationType == ActivationType.Package)
            {
                requestType = RequestType.Package;
            }
            else if (activationInfo.ActivationType == ActivationType.Family)
            {
                requestType = RequestType.Family;
                if (string.IsNullOrEmpty(activationInfo.ActivationVersion))
                {
                    activationVersion = GetFamilyVersion(activationInfo.ActivationName);
                }
            }
            else if (activationInfo.ActivationType == ActivationType.Component)
            {
                requestType = RequestType.Component;
            }
            else
            {
                throw new ArgumentException("Error creating checkout request");
            }

            if (!string.IsNullOrEmpty(activationInfo.ActivationSerialNumber))
            {
                var serialNumberInfo = new SerialNumberInfo(activationInfo.ActivationName,
                                                            activationVersion,
                                                            activationInfo.ActivationSerialNumber);
                Client.SetSerialNumber(serialNumberInfo);
            }

            var checkoutRequest = new CheckoutRequest(activationInfo.ActivationName,
                                                        activationVersion,
                                                        requestType);

            return checkoutRequest;
        }

        /// <summary>
        /// Builds silent activation requests in item order. Package and Component items are
        /// resolved through LicensingEngine using a one-element checkout list, and each license
        /// info returned becomes a request carrying the item's serial number. A Package item that
        /// resolves to nothing is still sent under its raw name with its version in flex format; a
        /// Component item that resolves to nothing adds no request. Family items become a
        /// family-type request with the explicit version or the one taken from the name.
        /// </summary>
        private List<PackageActivationRequest> GetPackageActivationRequests()
        {
            var packageActivationRequests = new List<PackageActivationRequest>();
            var checkOutRequests = new List<CheckoutRequest>();

            foreach (var activationInfo in _activationInfos)
            {
                // Reset to null for each item, so the fallback check below reflects only this
                // item's lookup.
                PackageActivationRequest packageActivationRequest = null;

                if (activationInfo.ActivationType == ActivationType.Package ||
                    activationInfo.ActivationType == ActivationType.Component)
                {
                    var packageVersion = new Version(activationInfo.ActivationVersion);
                    var packageProductType = activationInfo.ActivationType == ActivationType.Package
                                                ? RequestType.Package
                                                : RequestType.Component;

                    var checkOutRequest = new CheckoutRequest(activationInfo.ActivationName,
                                                                packageVersion,
                                                                packageProductType);
                    checkOutRequests.Add(checkOutRequest);

                    foreach (var licenseInfo in LicensingEngine.GetLicenseInfosFromCheckoutRequests(
                        checkOutRequests))
                    {
                        packageActivationRequest = licenseInfo.CreatePackageActivationRequest();
                        packageActivationRequest.SerialNumber = activationInfo.ActivationSerialNumber;
                        packageActivationRequests.Add(packageActivationRequest);
                    }

                    // If nothing resolved, just use the string as is.
                    if (activationInfo.ActivationType == ActivationType.Package &&
                        packageActivationRequest == null)
                    {
                        packageActivationRequest = new PackageActivationRequest(activationInfo.ActivationName,
                                                                        packageVersion.ToFlexString(), // Use non-formatted string for activation
                                                                        null,
                                                                        activationInfo.ActivationSerialNumber);
                        packageActivationRequests.Add(packageActivationRequest);
                    }

                    // Cleared so the next item's lookup sees only its own checkout request.
                    checkOutRequests.Clear();
                }
                else if (activationInfo.ActivationType == ActivationType.Family)
                {
                    var familyVersion = string.IsNullOrEmpty(activationInfo.ActivationVersion)
                                            ? GetFamilyVersion(activationInfo.ActivationName)
                                            : new Version(activationInfo.ActivationVersion);

                    packageActivationRequest = new PackageActivationRequest(PackageActivationRequestType.Family,
                                                                            activationInfo.ActivationName,
                                                                            familyVersion.ToFlexString(),
                                                                            null,
                                                                            activationInfo.ActivationSerialNumber);

                    packageActivationRequests.Add(packageActivationRequest);
                }
            }

            return packageActivationRequests;
        }

        /// <summary>
        /// Every request gets the same _activationSerialNumber, not a serial number per item.
        /// </summary>
        private List<PackageActivationRequest> GetPackageActivationRequestsFromLicenseInfos(IEnumerable<LicenseInfo> licenseInfos)
        {
            var packageActivationRequests = new List<PackageActivationRequest>();
            foreach (var licenseInfo in licenseInfos)
            {
                var activationRequest = licenseInfo.CreatePackageActivationRequest();
                activationRequest.SerialNumber = _activationSerialNumber;
                packageActivationRequests.Add(activationRequest);
            }
            return packageActivationRequests;
        }

        private List<PackageActivationRequest> GetPackageActivationRequestsForAllLocalLicenses()
        {
            var licenseInfos = LicensingEngine.GetLicenseInfosFromAllActivatableLicenses();
            return GetPackageActivationRequestsFromLicenseInfos(licenseInfos);
        }
        
        /// <summary>
        /// Sends all collected codes in one call and pairs each code with its result by position
        /// using Zip, which stops at the shorter sequence. Codes whose status is
        /// ActivationCodeError or ActivationCodeNotCompatible are printed, logged and set
        /// ReturnCode to ApplyActivationCodesError. For codes A, B and C, where A gets another
        /// status, B an error and C not-compatible, the message lists B, C. With no codes nothing
        /// is called.
        /// </summary>
        private void ApplyActivationCodes()
        {
            if (_activationCodes.Count > 0)
            {
                var applyActivationCodesResult = LicensingEngine.ApplyActivationCodes(
                    _activationCodes,
                    _sourceOfActivation,
                    TypeOfActivation.ActivateAll);

                var activationCodesWithErrors = _activationCodes.Zip
                    (applyActivationCodesResult, (a, b) => { return new { ActivationCode = a, ActivationResult = b }; })
                    .Where(activationCodeAndResult =>
                        activationCodeAndResult.ActivationResult.Item2 == ApplyActivationCodeStatus.ActivationCodeError ||
                        activationCodeAndResult.ActivationResult.Item2 == ApplyActivationCodeStatus.ActivationCodeNotCompatible)
                    .Select(activationCodeAndResult => activationCodeAndResult.ActivationCode);

                if (activationCodesWithErrors.Any())
                {
                    var failedActivationCodes = string.Join(", ", activationCodesWithErrors);
                    WriteToConsole("Error.ApplyActivationCodes", failedActivationCodes);
                    Logger.LogException(Localizer.GetString("Error.ApplyActivationCodes"), failedActivationCodes);
                    this.ReturnCode = CommandLineReturnCode.ApplyActivationCodesError;
                }
            }
        }

        /// <summary>
        /// Moves the pending deactivation name and version into _deactivationInfos. With no version
        /// the item is added with a null version; a version that builds to 0.0.0 is dropped and
        /// false is returned. The pending values are cleared in every case. The name is not
        /// checked, so an item with an empty name can be added; HasValidDeactivationInformation
        /// rejects it later.
        /// </summary>
        private bool TryAggregateDeactivationInformation()
        {
            bool aggregatedCorrectly = false;
            if (string.IsNullOrEmpty(_deactivationVersion))
            {
                _deactivationInfos.Add(new DeactivationInfo(_deactivationName, null));
                aggregatedCorrectly = true;
            }
            else
            {
                var version = new Version(_deactivationVersion);
                if (version != _invalidVersion)
                {
                    var info = new DeactivationInfo(_deactivationName, version);
                    _deactivationInfos.Add(info);
                    aggregatedCorrectly = true;
                }
            }

            ResetDeactivationInformation();

            return aggregatedCorrectly;
        }

        /// <summary>
        /// True only if every item has a name; an empty list also gives true.
        /// </summary>
        private bool HasValidDeactivationInformation()
        {
            return _deactivationInfos.All(info => !string.IsNullOrEmpty(info.PackageName));
        }

        private void ResetDeactivationInformation()
        {
            _deactivationName = string.Empty;
            _deactivationVersion = string.Empty;
        }

        /// <summary>
        /// Does for deactivation what IsActivationFlagSet does for activation: a name or version
        /// flag whose field is already filled marks the start of the next package.
        /// </summary>
        private bool IsDeactivationFlagSet(string flag)
        {
            if (flag.Equals(CommandLineOptions.NameFlag))
            {
                return !string.IsNullOrEmpty(_deactivationName);
            }

            if (flag.Equals(CommandLineOptions.VersionFlag))
            {
                return !string.IsNullOrEmpty(_deactivationVersion);
            }

            return false;
        }

        /// <summary>
        /// Deactivates each package separately, so one failure does not stop the rest. Failures are
        /// logged with their exception, then reported together in one message, and ReturnCode is
        /// set to DeactivateLicensesError.
        /// </summary>
        private void DeactivateLicenses(IEnumerable<DeactivationInfo> deactivationInfos)
        {
            var failedDeactivations = new List<string>();

            foreach (var info in deactivationInfos)
            {
                try
                {
                    LicensingEngine.DeactivateLicensePackage(info.PackageName, info.Version);
                }
                catch (Exception e)
                {
                    Logger.LogException("Could not deactivate {0}. Details: {1}", info, e);
                    failedDeactivations.Add(info.ToString());
                }
            }

            if (failedDeactivations.Any())
            {
                var joined = string.Join(", ", failedDeactivations);
                WriteToConsole("Error.DeactivateLicenses", joined);
                Logger.LogException(Localizer.GetString("Error.DeactivateLicenses"), joined);
                ReturnCode = CommandLineReturnCode.DeactivateLicensesError;
            }
        }

        /// <summary>
        /// parseError is set whenever a flag is read and cleared when that flag's value is accepted
        /// or a flag with no value finishes. If it is still true at the end, the last flag was
        /// incomplete or invalid. Some errors break out of the loop and others only print and
        /// continue. After the loop, logging, deactivation, activation and activation codes run in
        /// that order, and help is shown on a parse error.
        /// </summary>
        private CommandLineReturnCode ParseAndExecute(string[] args)
        {
            bool parseError = false;
            _executionFlags = ExecutionFlags.None;
            ParserState parserState = ParserState.None;
            // Remembers which list an argument starting with a comma continues: the server lists
            // or the blocked packages. The logging flag also stores its state here so that the
            // next plain argument is read as the duration.
            ParserState commaState = ParserState.None;
            BlockedPackage blockedPackageState = BlockedPackage.None;

            // Index of the current argument, used to require that some flags come first.
            var lastArgIndex = -1;
            string lastFlag = string.Empty;
            // The last command-level flag seen; it decides whether the type, name, version and
            // serial-number flags belong to activation or deactivation, and which help page to
            // show.
            string lastMainCommandFlag = string.Empty;

            // Initialized before any argument is handled, because commands that act at once, such
            // as the server-list changes, call LicensingEngine during the loop.
            LicensingEngine.Initialize(CultureInfo.CurrentUICulture, false);

            foreach (var inputArg in args)
            {
                var arg = inputArg;
                ++lastArgIndex;

                // An argument starting with a slash or dash is read as a flag only when no value
                // is pending. While a value is pending, the argument falls through and is taken as
                // that value, so a name can start with a dash.
                if (arg.StartsWith("/", StringComparison.Ordinal) || arg.StartsWith("-", StringComparison.Ordinal))
                {
                    if (parserState == ParserState.None)
                    {
                        // Every new argument we find attempt to aggregate activation and deactivation information
                        //  before we process it.

                        lastFlag = arg.Substring(1);
                        // Assume an error until this flag finishes or its value is accepted.
                        parseError = true;

                        if (string.IsNullOrWhiteSpace(lastFlag))
                        {
                            WriteToConsole("Error.EmptyFlag");
                            continue;
                        }

                        // Flags are lower-cased with the invariant culture before every comparison
                        // below.
                        lastFlag = lastFlag.ToLowerInvariant();

                        // With activate, type package, name A, version 1, name B, the second name
                        // flag finds the name field already set, so A's values are aggregated
                        // before B's name is read.
                        if (lastMainCommandFlag == CommandLineOptions.ActivateFlag ||
                            lastMainCommandFlag == CommandLineOptions.InternalSilentActivateFlag)
                        {
                            if (IsActivationFlagSet(lastFlag))
                            {
                                AggregateActivationInformation();
                            }
                        }
                        
                        // A deactivation item with a version that builds to 0.0.0 stops parsing at
                        // once with a parse error.
                        if (lastMainCommandFlag == CommandLineOptions.DeactivateFlag)
                        {
                            if (IsDeactivationFlagSet(lastFlag) && !TryAggregateDeactivationInformation())
                            {
                                parseError = true;
                                break;
                            }
                        }

                        // The silent flag must be the first argument and cannot be the only one;
                        // in any other position it prints an error and stops parsing.
                        if (lastFlag.Equals(CommandLineOptions.SilentFlag))
                        {
                            if (args.Length == 1)
                            {
                                WriteToConsole("Warning.OnlyFlag", arg);
                                break;
                            }

                            if (lastArgIndex == 0)
                            {
                                parseError = false;
                                _isSilent = true;
                                continue;
                            }

                            WriteToConsole("Error.MustBeFirstArg", arg);
                            break;
                        }

                        // Follows the same position rules as the silent flag, but it also becomes
                        // the main command and writes the internal serial number, so the type,
                        // name and version flags that follow are read as activation values.
                        if (lastFlag.Equals(CommandLineOptions.InternalSilentActivateFlag))
                        {
                            lastMainCommandFlag = lastFlag;

                            if (args.Length == 1)
                            {
                                WriteToConsole("Warning.OnlyFlag", arg);
                                break;
                            }

                            if (lastArgIndex == 0)
                            {
                                parseError = false;
                                _executionFlags |= ExecutionFlags.InternalSilentActivate;
                                _activationSerialNumber = _internalActivationSerialNumber;
                                continue;
                            }

                            WriteToConsole("Error.MustBeFirstArg", arg);
                            break;
                        }

                        // The locale flag must be first and needs more than two arguments in all,
                        // that is its value plus at least one further argument.
                        if (lastFlag.Equals(CommandLineOptions.LocaleFlag))
                        {
                            if (args.Length <= 2)
                            {
                                WriteToConsole("Warning.OnlyFlag", arg);
                                break;
                            }

                            if (lastArgIndex == 0)
                            {
                                parserState = ParserState.Locale;
                                continue;
                            }

                            WriteToConsole("Error.MustBeFirstArg", arg);
                            break;
                        }

                        // Shows help and returns Success at once, skipping later arguments and
                        // every step after the loop; a warning is printed if any arguments follow.
                        if (lastFlag.Equals(CommandLineOptions.HelpFlag))
                        {
                            if (lastArgIndex + 1 < args.Length)
                            {
                                WriteToConsole("Warning.LastCommandError", CommandLineOptions.HelpFlag);
                            }

                            CommandLineHelp.ShowHelp();
                            return CommandLineReturnCode.Success;
                        }

                        if (lastFlag.Equals(CommandLineOptions.ProductFlag))
                        {
                            parserState = ParserState.ProductName;
                            continue;
                        }

                        if (lastFlag.Equals(CommandLineOptions.ProductVersionFlag))
                        {
                            parserState = ParserState.ProductVersion;
                            continue;
                        }

                        // In silent mode parseError stays set after this flag, so a later value
                        // such as a serial number must clear it, or the run ends with help and
                        // ParseError.
                        if (lastFlag.Equals(CommandLineOptions.ActivateAllFlag))
                        {
                            lastMainCommandFlag = lastFlag;
                            _executionFlags |= ExecutionFlags.ActivateAll;
                            parseError = _isSilent;
                            continue;
                        }

                        // Only records the command; the type, name, version and serial-number
                        // flags that follow supply the item, and parseError stays set until one of
                        // their values is read.
                        if (lastFlag.Equals(CommandLineOptions.ActivateFlag))
                        {
                            lastMainCommandFlag = lastFlag;
                            _executionFlags |= ExecutionFlags.Activate;
                            continue;
                        }

                        if (lastFlag.Equals(CommandLineOptions.DeactivateFlag))
                        {
                            lastMainCommandFlag = lastFlag;
                            _executionFlags |= ExecutionFlags.Deactivate;
                            continue;
                        }

                        if (lastFlag.Equals(CommandLineOptions.TypeFlag))
                        {
                            if (lastMainCommandFlag == CommandLineOptions.ActivateFlag ||
                                lastMainCommandFlag == CommandLineOptions.InternalSilentActivateFlag)
                            {
                                parserState = ParserState.ActivationType;
                                continue;
                            }

                            WriteToConsole("Error.Type");
                            break;
                        }

                        if (lastFlag.Equals(CommandLineOptions.NameFlag))
                        {
                            if (lastMainCommandFlag == CommandLineOptions.ActivateFlag ||
                                lastMainCommandFlag == CommandLineOptions.InternalSilentActivateFlag)
                            {
                                parserState = ParserState.ActivationName;
                                continue;
                            }
                            else if (lastMainCommandFlag == CommandLineOptions.DeactivateFlag)
                            {
                                parserState = ParserState.DeactivationName;
                                continue;
                            }

                            WriteToConsole("Error.NameFlag");
                            break;
                        }

                        if (lastFlag.Equals(CommandLineOptions.VersionFlag))
                        {
                            if (lastMainCommandFlag == CommandLineOptions.ActivateFlag ||
                                lastMainCommandFlag == CommandLineOptions.InternalSilentActivateFlag)
                            {
                                parserState = ParserState.ActivationVersion;
                                continue;
                            }
                            else if (lastMainCommandFlag == CommandLineOptions.DeactivateFlag)
                            {
                                parserState = ParserState.DeactivationVersion;
                                continue;
                            }

                            WriteToConsole("Error.Version");
                            break;
                        }

                        // A serial number is refused after internal silent activation, which
                        // already wrote its own, and is accepted after activate or activate-all.
                        if (lastFlag.Equals(CommandLineOptions.SerialNumberFlag))
                        {
                            if (lastMainCommandFlag == CommandLineOptions.InternalSilentActivateFlag)
                            {
                                WriteToConsole("Error.InternalActivation");
                                break;
                            }

                            if (lastMainCommandFlag == CommandLineOptions.ActivateFlag ||
                                lastMainCommandFlag == CommandLineOptions.ActivateAllFlag)
                            {
                                parserState = ParserState.ActivationSerialNumber;
                                continue;
                            }

                            WriteToConsole("Error.SerialNumber");
                            break;
                        }

                        // The next argument is read as a comma-separated list of codes.
                        if (lastFlag.Equals(CommandLineOptions.ApplyActivationCodesFlag))
                        {
                            lastMainCommandFlag = lastFlag;
                            _executionFlags |= ExecutionFlags.ApplyActivationCodes;
                            parserState = ParserState.ApplyActivationCodes;
                            continue;
                        }

                        if (lastFlag.Equals(CommandLineOptions.AddServersFlag))
                        {
                            lastMainCommandFlag = lastFlag;
                            parserState = ParserState.AddServers;
                            continue;
                        }

                        if (lastFlag.Equals(CommandLineOptions.RemoveServersFlag))
                        {
                            lastMainCommandFlag = lastFlag;
                            parserState = ParserState.RemoveServers;
                            continue;
                        }

                        // Acts at once; the flag string itself is used as the resource key for the
                        // confirmation message.
                        if (lastFlag.Equals(CommandLineOptions.ClearAllServersFlag))
                        {
                            lastMainCommandFlag = lastFlag;
                            parseError = false;
                            LicensingEngine.ClearServerList();
                            WriteToConsole(CommandLineOptions.ClearAllServersFlag);
                            continue;
                        }

                        if (lastFlag.Equals(CommandLineOptions.DiskOnlyFlag))
                        {
                            parserState = ParserState.DiskOnly;
                            continue;
                        }

                        if (lastFlag.Equals(CommandLineOptions.BypassGuestRestrictionFlag))
                        {
                            parserState = ParserState.BypassGuestRestriction;
                            continue;
                        }

                        // Enabling waits until after the loop and happens only with no parse
                        // error; commaState makes the next plain argument, if no other value is
                        // pending, the duration.
                        if (lastFlag.Equals(CommandLineOptions.EnableLoggingFlag))
                        {
                            _enableLogging = true;
                            commaState = ParserState.EnableLogging;
                            parseError = false;
                            continue;
                        }

                        // Acts at once by passing DateTime.MinValue to
                        // LicensingEngine.EnableLogging.
                        if (lastFlag.Equals(CommandLineOptions.DisableLoggingFlag))
                        {
                            parseError = false;
                            LicensingEngine.EnableLogging(DateTime.MinValue);
                            WriteToConsole("DisableLogging");
                            continue;
                        }

                        // Writes the computer ID with Console.WriteLine directly, so it prints
                        // even in silent mode; on failure parseError stays set.
                        if (lastFlag.Equals(CommandLineOptions.ExportComputerIdFlag))
                        {
                            try
                            {
                                Console.WriteLine(LicensingEngine.ComputerId);
                                parseError = false;
                            }
                            catch (Exception e)
                            {
                                WriteToConsole("Error.ComputerId");
                                Logger.LogException(e.Message);
                            }
                            continue;
                        }

                        // Expects two values in a row, server name then package name, tracked by
                        // blockedPackageState.
                        if (lastFlag.Equals(CommandLineOptions.AddBlockedPackageFlag))
                        {
                            lastMainCommandFlag = lastFlag;
                            parserState = ParserState.AddBlockedPackage;
                            blockedPackageState = BlockedPackage.ServerName;
                            continue;
                        }

                        if (lastFlag.Equals(CommandLineOptions.RemoveBlockedPackageFlag))
                        {
                            lastMainCommandFlag = lastFlag;
                            parserState = ParserState.RemoveBlockedPackage;
                            blockedPackageState = BlockedPackage.ServerName;
                            continue;
                        }

                        // Only get to this point if the flag isn't recognized
                        WriteToConsole("Error.InvalidFlag", arg);
                        break;
                    }
                }

                // A leading comma continues the list named by commaState. With add-servers s1 ,s2,
                // the value s1 ends the first list and sets commaState, then ,s2 re-enters
                // AddServers with arg s2. A lone comma only re-enters the state, so the next
                // argument is read as the value.
                if (arg.StartsWith(",", StringComparison.Ordinal))
                {
                    string newArg = arg.Substring(1);

                    // if we are waiting for a package to block or unblock
                    if (commaState == ParserState.AddBlockedPackage || commaState == ParserState.RemoveBlockedPackage)
                    {
                        parserState = commaState;
                        blockedPackageState = BlockedPackage.Package;
                    }
                    // or we are waiting for server names
                    else if (commaState == ParserState.AddServers || commaState == ParserState.RemoveServers)
                    {
                        parserState = commaState;
                    }

                    // if the comma is not associated with a specific task, then this is a mistake
                    else
                    {
                        // A comma with no list to continue is reported but does not set
                        // parseError.
                        WriteToConsole("Error.Comma");
                        continue;
                    }

                    // if after the comma we are empty (no argument followed the comma)
                    if (newArg.Length == 0)
                    {
                        continue;
                    }

                    arg = newArg;
                }
                else
                {
                    // or we are waiting for a log duration to enable logging
                    if (commaState == ParserState.EnableLogging && parserState == ParserState.None)
                    {
                        parserState = ParserState.EnableLogging;
                    }

                    commaState = ParserState.None;
                }

                // Each case takes arg as the value named by parserState and usually resets the
                // state to None before moving to the next argument; only ParserState.None falls
                // out to the invalid-parameter error below.
                switch (parserState)
                {
                    // A valid locale switches the current and default UI culture for later
                    // messages and for the lazily created Client. An unknown locale name prints an
                    // error and returns Success at once, skipping the remaining arguments and
                    // every step after the loop. An empty value prints an error and leaves
                    // parseError set.
                    case ParserState.Locale:
                        {
                            parserState = ParserState.None;
                            if (!string.IsNullOrEmpty(arg))
                            {
                                var newCulture = GetCultureFromLocale(arg);
                                if (newCulture != null)
                                {
                                    CultureInfo.CurrentUICulture = newCulture;
                                    CultureInfo.DefaultThreadCurrentUICulture = newCulture;
                                    WriteToConsole("Locale", CultureInfo.CurrentUICulture.Name);
                                    parseError = false;
                                }
                                else
                                {
                                    WriteToConsole("Error.Locale", arg);
                                    return CommandLineReturnCode.Success;
                                }
                            }
                            else
                            {
                                WriteToConsole("Error.LocaleEmpty");
                            }
                            continue;
                        }
                    case ParserState.ProductName:
                        {
                            parserState = ParserState.None;
                            _productName = arg;
                            parseError = false;
                            continue;
                        }
                    case ParserState.ProductVersion:
                        {
                            parserState = ParserState.None;
                            _productVersion = arg;
                            parseError = false;
                            continue;
                        }
                    // Matching ignores case. parseError stays set even for a valid type, so
                    // another value such as the name must follow to clear it; an unknown type only
                    // prints an error.
                    case ParserState.ActivationType:
                        {
                            parserState = ParserState.None;
                            parseError = true;
                            var lowerArg = arg.ToLowerInvariant();
                            if (lowerArg.Equals(CommandLineOptions.PackageFlag))
                            {
                                _activationType = ActivationType.Package;
                                continue;
                            }
                            else if (lowerArg.Equals(CommandLineOptions.FamilyFlag))
                            {
                                _activationType = ActivationType.Family;
                                continue;
                            }
                            else if (lowerArg.Equals(CommandLineOptions.ComponentFlag))
                            {
                                _activationType = ActivationType.Component;
                                continue;
                            }
                            WriteToConsole("Error.TypeInvalid", lowerArg);
                            continue;
                        }
                    case ParserState.ActivationName:
                        {
                            parserState = ParserState.None;
                            _activationName = arg;
                            parseError = false;
                            continue;
                        }
                    case ParserState.ActivationVersion:
                        {
                            parserState = ParserState.None;
                            _activationVersion = arg;
                            parseError = false;
                            continue;
                        }
                    case ParserState.ActivationSerialNumber:
                        {
                            parserState = ParserState.None;
                            _activationSerialNumber = arg;
                            parseError = false;
                            continue;
                        }
                    // Each value is split on commas and appended, so A,B,C adds three codes.
                    case ParserState.ApplyActivationCodes:
                        {
                            parserState = ParserState.None;
                            _activationCodes.AddRange(arg.Split(','));
                            if (_activationCodes.Count > 0)
                            {
                                parseError = false;
                            }
                            continue;
                        }
                    // A value containing a comma is split and keeps parserState, so the next
                    // argument is also read as server names; a value with no comma ends the list.
                    // commaState is set either way, so a following ,name can continue the list.
                    // Adding reports each failure on its own and clears parseError only when a
                    // server was added; removing ignores the result of TryRemoveFromServerList and
                    // always clears parseError.
                    case ParserState.AddServers:
                    case ParserState.RemoveServers:
                        {
                            commaState = parserState;
                            var mainState = parserState;
                            var serverNames = new List<string>();

                            if (arg.Contains(","))
                            {
                                serverNames.AddRange(arg.Split(','));
                            }
                            else
                            {
                                serverNames.Add(arg);
                                parserState = ParserState.None;
                            }

                            foreach (var server in serverNames)
                            {
                                _serverName = server;
                                if (mainState == ParserState.AddServers)
                                {
                                    if (LicensingEngine.TryAddToServerList(_serverName))
                                    {
                                        WriteToConsole("AddServers", _serverName);
                                        parseError = false;
                                    }
                                    else
                                    {
                                        WriteToConsole("Error.AddServer", _serverName);
                                    }
                                }
                                else
                                {
                                    LicensingEngine.TryRemoveFromServerList(_serverName);
                                    WriteToConsole("RemoveServers", _serverName);
                                    parseError = false;
                                }
                            }
                            continue;
                        }
                    // Accepts true, 1, false or 0 in any case, then applies and prints the
                    // setting; anything else prints an error, leaves parseError set and changes
                    // nothing.
                    case ParserState.DiskOnly:
                        {
                            parserState = ParserState.None;
                            var lowerArg = arg.ToLowerInvariant();

                            if (lowerArg.Equals("true") || lowerArg.Equals("1"))
                            {
                                _diskOnly = true;
                            }
                            else if (lowerArg.Equals("false") || lowerArg.Equals("0"))
                            {
                                _diskOnly = false;
                            }
                            else
                            {
                                WriteToConsole("Error.DiskOnly");
                                continue;
                            }

                            LicensingEngine.SetDiskOnly(_diskOnly);
                            WriteToConsole("DiskOnly", _diskOnly.ToString(CultureInfo.InvariantCulture));
                            parseError = false;
                            continue;
                        }
                    // Uses the same value rules as disk-only, applied to the guest-restriction
                    // bypass.
                    case ParserState.BypassGuestRestriction:
                        {
                            parserState = ParserState.None;
                            var lowerArg = arg.ToLowerInvariant();

                            if (lowerArg.Equals("true") || lowerArg.Equals("1"))
                            {
                                _bypassGuestRestriction = true;
                            }
                            else if (lowerArg.Equals("false") || lowerArg.Equals("0"))
                            {
                                _bypassGuestRestriction = false;
                            }
                            else
                            {
                                WriteToConsole("Error.BypassGuestRestriction");
                                continue;
                            }

                            LicensingEngine.SetBypassGuestRestriction(_bypassGuestRestriction);
                            WriteToConsole("BypassGuestRestriction", _bypassGuestRestriction.ToString(CultureInfo.InvariantCulture));
                            parseError = false;
                            continue;
                        }
                    // A non-integer value prints an error and cancels the pending enable, but does
                    // not set parseError itself.
                    case ParserState.EnableLogging:
                        {
                            if (int.TryParse(arg, out var dur))
                            {
                                _enableLoggingDuration = dur;
                                parseError = false;
                            }
                            else
                            {
                                WriteToConsole("Error.EnableLoggingDuration", arg);
                                _enableLogging = false;
                            }
                            parserState = ParserState.None;
                        }
                        continue;
                    case ParserState.AddBlockedPackage:
                    case ParserState.RemoveBlockedPackage:
                        // The first value becomes the server name; the second becomes the package
                        // name and triggers the add or remove.
                        switch (blockedPackageState)
                        {
                            case BlockedPackage.ServerName:
                                {
                                    _serverName = arg;
                                    blockedPackageState = BlockedPackage.Package;
                                    continue;
                                }
                            case BlockedPackage.Package:
                                {
                                    _packageName = arg;
                                    blockedPackageState = BlockedPackage.None;

                                    // A blank server or package name throws ArgumentException
                                    // carrying the localized field name, which is reported as an
                                    // invalid parameter; other exceptions from the engine report a
                                    // block or unblock failure. Both are logged and parsing
                                    // continues.
                                    try
                                    {
                                        if (string.IsNullOrWhiteSpace(_serverName))
                                        {
                                            throw new ArgumentException(Localizer.GetString("ServerName"));
                                        }

                                        if (string.IsNullOrWhiteSpace(_packageName))
                                        {
                                            throw new ArgumentException(Localizer.GetString("PackageName"));
                                        }

                                        if (parserState == ParserState.AddBlockedPackage)
                                        {
                                            LicensingEngine.AddBlockedPackage(_serverName, _packageName);
                                            WriteToConsole("AddBlockedPackage", _serverName, _packageName);
                                            parseError = false;
                                        }
                                        else if (parserState == ParserState.RemoveBlockedPackage)
                                        {
                                            LicensingEngine.RemoveBlockedPackage(_serverName, _packageName);
                                            WriteToConsole("RemoveBlockedPackage", _serverName, _packageName);
                                            parseError = false;
                                        }
                                        else
                                        {
                                            WriteToConsole("Error.BlockedPackageState");
                                        }

                                        continue;
                                    }
                                    catch (ArgumentException e)
                                    {
                                        WriteToConsole("Error.InvalidParameter", e.Message);
                                        Logger.LogException(e.Message);
                                        continue;
                                    }
                                    catch (Exception e)
                                    {
                                        if (parserState == ParserState.AddBlockedPackage)
                                        {
                                            WriteToConsole("Error.BlockedPackage", Localizer.GetString("Block"));
                                        }
                                        else if (parserState == ParserState.RemoveBlockedPackage)
                                        {
                                            WriteToConsole("Error.BlockedPackage", Localizer.GetString("Unblock"));
                                        }
                                        else
                                        {
                                            WriteToConsole("Error.BlockedPackageState");
                                        }

                                        Logger.LogException(e.Message);
                                        continue;
                                    }
                                    finally
                                    {
                                        // Runs after every attempt, whether it succeeded or
                                        // failed. commaState records the command so that ,pkg
                                        // continues with the same server: srv pkg1 ,pkg2 blocks
                                        // both packages on srv. It must be set before parserState
                                        // is reset; _packageName is cleared but _serverName is
                                        // kept.
                                        commaState = parserState;
                                        parserState = ParserState.None;
                                        _packageName = string.Empty;
                                    }
                                }
                            default:
                                continue;
                        }
                    // Deactivation values stay pending; a repeated name or version flag, or the
                    // end of parsing, aggregates them.
                    case ParserState.DeactivationName:
                        {
                            parserState = ParserState.None;
                            _deactivationName = arg;
                            parseError = false;
                            continue;
                        }
                    case ParserState.DeactivationVersion:
                        {
                            parserState = ParserState.None;
                            _deactivationVersion = arg;
                            parseError = false;
                            continue;
                        }
                    case ParserState.None:
                    default:
                        break;
                }

                // Reached only for a plain argument with no pending value, such as a stray word
                // after a finished flag.
                WriteToConsole("Error.InvalidParameter", arg);
                parseError = true;
            }

            // Logging is enabled only when parsing ended without error; the duration falls back to
            // DefaultLoggingDurationInDays.
            if (_enableLogging && !parseError)
            {
                if (!_enableLoggingDuration.HasValue)
                {
                    _enableLoggingDuration = DefaultLoggingDurationInDays;
                }
                WriteToConsole("EnableLogging", _enableLoggingDuration.Value.ToString(CultureInfo.InvariantCulture));
                LicensingEngine.EnableLogging(_enableLoggingDuration.Value);
            }

            if (_executionFlags.HasFlag(ExecutionFlags.Deactivate))
            {
                // Aggregates the last pending item, since no later flag did. A deactivate command
                // with no name adds an item with an empty name, which fails validation and sets
                // parseError. Deactivation runs only with no parse error.
                if (!TryAggregateDeactivationInformation() || !HasValidDeactivationInformation())
                {
                    parseError = true;
                }
                if (!parseError)
                {
                    DeactivateLicenses(_deactivationInfos);
                }
            }

            // Runs after deactivation and before the activation codes; the parse-error check is
            // made inside, so activation is skipped when parseError is set.
            DoActivationIfValidActivateFlags(_executionFlags, parseError, AggregateActivationInformation, DoActivation);

            if (_executionFlags.HasFlag(ExecutionFlags.ApplyActivationCodes))
            {
                ApplyActivationCodes();
            }

            // A parse error replaces any ReturnCode set by the steps above.
            if (parseError)
            {
                CommandLineHelp.ShowHelp(GetFlagForHelp(lastFlag, lastMainCommandFlag));
                this.ReturnCode = CommandLineReturnCode.ParseError;
            }

            return this.ReturnCode;
        }

        /// <summary>
        /// Prefers help for the last flag read and falls back to the last main command when that
        /// flag has no help text of its own.
        /// </summary>
        private string GetFlagForHelp(string lastFlag, string lastMainCommandFlag)
        {
            if (CommandLineHelp.HasHelpText(lastFlag))
            {
                return lastFlag;
            }
            return lastMainCommandFlag;
        }
        #endregion
    }
}
