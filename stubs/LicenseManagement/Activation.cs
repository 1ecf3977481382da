// Stand-in for the licence-manager engine (NationalInstruments.LicenseManagement.Activation),
// which can't be had. The activation server is not rebuilt: every handler here refuses every
// package, and logs each refusal. The user account service is a sign-in stand-in, signed in as
// this machine's user.
using System;
using System.Collections.Generic;
using NationalInstruments.LicenseManagement.Engine;
using NationalInstruments.LicenseManagement.Engine.Common;

namespace NationalInstruments.LicenseManagement.Activation
{
    public enum PackageActivationRequestType
    {
        Package,
        Family
    }

    // The default value means activated.
    public enum PackageActivationResultStatus
    {
        Activated,
        Refused
    }

    public enum ActivationResultStatus
    {
        Succeeded,
        Failed
    }

    public class UserInfo
    {
        public UserInfo(string email, string userName, string domainName, string organization, string phoneNumber)
        {
            UserName = userName;
        }

        internal string UserName { get; }
    }

    public class UserAccountService
    {
        public UserInfo CurrentUserInfo { get; } =
            new UserInfo(string.Empty, Environment.UserName, Environment.UserDomainName, string.Empty, null);

        public bool UserLoggedIn => true;
    }

    public static class UserAccountServiceProvider
    {
        public static UserAccountService CreateUserAccountService()
        {
            return new UserAccountService();
        }
    }

    public class PackageActivationRequest
    {
        public PackageActivationRequest(string packageName, string packageVersion, string displayName, string serialNumber)
            : this(PackageActivationRequestType.Package, packageName, packageVersion, displayName, serialNumber)
        {
        }

        public PackageActivationRequest(
            PackageActivationRequestType requestType,
            string packageName,
            string packageVersion,
            string displayName,
            string serialNumber)
        {
            PackageName = packageName;
            PackageVersion = packageVersion;
            SerialNumber = serialNumber;
        }

        public string PackageName { get; }

        public string PackageVersion { get; }

        public string SerialNumber { get; set; }
    }

    public class ActivationRequest
    {
        public ActivationRequest(
            UserInfo userInfo,
            IEnumerable<PackageActivationRequest> packageActivationRequests,
            SourceOfActivation sourceOfActivation,
            TypeOfActivation typeOfActivation)
        {
            UserInfo = userInfo;
            PackageActivationRequests = packageActivationRequests;
        }

        internal UserInfo UserInfo { get; }

        internal IEnumerable<PackageActivationRequest> PackageActivationRequests { get; }
    }

    public class PackageActivationResult
    {
        internal PackageActivationResult(PackageActivationRequest request, PackageActivationResultStatus status)
        {
            PackageActivationRequest = request;
            PackageActivationResultStatus = status;
        }

        public PackageActivationRequest PackageActivationRequest { get; }

        public PackageActivationResultStatus PackageActivationResultStatus { get; }
    }

    public class ActivationResult
    {
        internal ActivationResult(ActivationResultStatus status, List<PackageActivationResult> packageActivationResults)
        {
            Status = status;
            PackageActivationResults = packageActivationResults;
        }

        public ActivationResultStatus Status { get; }

        public IReadOnlyList<PackageActivationResult> PackageActivationResults { get; }
    }

    public class ActivationHandler
    {
        public ActivationResult Activate(ActivationRequest activationRequest, IProgress<PackageActivationResult> progress = null)
        {
            var results = new List<PackageActivationResult>();
            foreach (var request in activationRequest.PackageActivationRequests)
            {
                Logger.Write("Activation refused for {0}: {1} {2}", activationRequest.UserInfo.UserName, request.PackageName, request.PackageVersion);
                results.Add(new PackageActivationResult(request, PackageActivationResultStatus.Refused));
            }

            return new ActivationResult(ActivationResultStatus.Failed, results);
        }
    }

    public static class ActivationHandlerProvider
    {
        public static ActivationHandler CreateActivationHandler()
        {
            return new ActivationHandler();
        }

        public static ActivationHandler CreateEntitlementHandler()
        {
            return new ActivationHandler();
        }
    }
}
