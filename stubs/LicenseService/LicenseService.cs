// Stand-in for the licence server, which is not part of this project. It holds no licences and
// grants nothing: every use, check-out and authorization it is asked for is refused. It keeps the
// registration info it is sent and logs each call, so that the proxy's calls can be seen.

#region Using directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;

using Sage.ELNETIA.Licensing.Interfaces;
using Sage.ELNETIA.Licensing.Proxy;

#endregion

namespace Sage.ELNETIA.Licensing.Stubs
{
    /// <summary>
    /// The one service instance that answers every call.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public sealed class LicenseService : ILicenseService
    {
        private readonly List<EventLogEntry> _eventLogEntries  = new List<EventLogEntry>();
        private          RegistrationInfo    _registrationInfo;

        public RegistrationInfo                GetRegistrationInfo() { Log("GetRegistrationInfo"); return _registrationInfo; }
        public void                            UpdateRegistrationInfo(RegistrationInfo registrationInfo) { Log("UpdateRegistrationInfo", registrationInfo?.Name); _registrationInfo = registrationInfo; }
        public IEnumerable<CheckOutInfo>       GetCheckOutInfo() { Log("GetCheckOutInfo"); return new CheckOutInfo[0]; }
        public CheckOutInfo                    GetCheckOutInfoForClient(ClientRequestContext clientRequestContext) { Log("GetCheckOutInfoForClient", ClientTypeOf(clientRequestContext)); return new CheckOutInfo(); }
        public IEnumerable<LicenseUseToken>    GetCheckOutTokensForClient(ClientRequestContext clientRequestContext) { Log("GetCheckOutTokensForClient", ClientTypeOf(clientRequestContext)); return new LicenseUseToken[0]; }
        public IEnumerable<LicenseUseToken>    GetRequestedUsesForClient(ClientRequestContext clientRequestContext) { Log("GetRequestedUsesForClient", ClientTypeOf(clientRequestContext)); return new LicenseUseToken[0]; }
        public ServerStatusInfo                GetServerStatusInfo(Product product) { Log("GetServerStatusInfo", product?.Name); return new ServerStatusInfo(); }
        public void                            EnableInstalledLicense(License license, bool enabled) { Log("EnableInstalledLicense", license?.Name, enabled); }
        public void                            SetAllocationModeToAll(Product product) { Log("SetAllocationModeToAll", product?.Name); }
        public void                            SetAllocationModeToRequestedUseCountsOnly(Product product, IEnumerable<RequestedUseCountAllocation> requests) { Log("SetAllocationModeToRequestedUseCountsOnly", product?.Name, Count(requests, "requests")); }
        public UpdateEntitlementsResult        UpdateEntitlements(Product product) { Log("UpdateEntitlements", product?.Name); return new UpdateEntitlementsResult(); }
        public DeauthorizeLicenseServerResult  DeauthorizeLicenseServer(Product product) { Log("DeauthorizeLicenseServer", product?.Name); return new DeauthorizeLicenseServerResult(); }
        public IEnumerable<GrantedUserContext> GetGrantedUserContexts(Product product) { Log("GetGrantedUserContexts", product?.Name); return new GrantedUserContext[0]; }
        public IEnumerable<EventLogEntry>      GetEventLogEntries() { return _eventLogEntries.ToArray(); }
        public void                            ClearEventLogEntries() { _eventLogEntries.Clear(); }
        public IEnumerable<LicenseInfo>        GetInstalledLicenseInfo(Product product) { Log("GetInstalledLicenseInfo", product?.Name); return new LicenseInfo[0]; }
        public IEnumerable<Feature>            GetFeaturesForLicenses(IEnumerable<License> licenses) { Log("GetFeaturesForLicenses", Names(licenses)); return new Feature[0]; }
        public IEnumerable<LicenseUseToken>    RequestUses(ClientRequestContext clientRequestContext, IEnumerable<License> licenses) { Log("RequestUses", ClientTypeOf(clientRequestContext), Names(licenses)); return Refuse(licenses); }
        public CheckOutResults                 UpdateAllocationAndCheckOut(Product product, ClientRequestContext clientRequestContext, IEnumerable<LicenseInfo> originalLicenseInfos, IEnumerable<LicenseUseToken> checkOutUseTokens) { Log("UpdateAllocationAndCheckOut", product?.Name, ClientTypeOf(clientRequestContext), Count(originalLicenseInfos, "licence infos"), Count(checkOutUseTokens, "tokens")); return new CheckOutResults(); }
        public Guid                            UpdateAllocationAndCheckIn(Product product, ClientRequestContext clientRequestContext, IEnumerable<LicenseInfo> originalLicenseInfos, IEnumerable<LicenseUseToken> checkInUseTokens) { Log("UpdateAllocationAndCheckIn", product?.Name, ClientTypeOf(clientRequestContext), Count(originalLicenseInfos, "licence infos"), Count(checkInUseTokens, "tokens")); return Guid.Empty; }
        public IEnumerable<LicenseUseToken>    CheckOutUses(IEnumerable<LicenseUseToken> existingUseTokens) { Log("CheckOutUses", Count(existingUseTokens, "tokens")); return Refuse((existingUseTokens ?? new LicenseUseToken[0]).Select(token => token.License)); }
        public void                            CheckInUses(IEnumerable<LicenseUseToken> existingUseTokens) { Log("CheckInUses", Count(existingUseTokens, "tokens")); }
        public void                            RenewUses(IEnumerable<LicenseUseToken> licenseUses) { Log("RenewUses", Count(licenseUses, "tokens")); }
        public void                            RelinquishUses(IEnumerable<LicenseUseToken> licenseUses) { Log("RelinquishUses", Count(licenseUses, "tokens")); }
        public AuthorizationStatus             GetAuthorizationStatus(ClientRequestContext clientRequestContext, Feature feature) { Log("GetAuthorizationStatus", ClientTypeOf(clientRequestContext), feature?.Name); return AuthorizationStatus.AuthorizationDenied; }
        public bool                            IsUseAuthorized(LicenseUseToken licenseUseToken) { Log("IsUseAuthorized", licenseUseToken?.License?.Name); return false; }

        /// <summary>
        /// Writes one entry: the operation, then what it was given, separated by commas.
        /// </summary>
        private void Log(string operation, params object[] given)
        {
            _eventLogEntries.Add(new EventLogEntry { Message = operation + " " + string.Join(", ", given) });
        }

        private static string ClientTypeOf(ClientRequestContext clientRequestContext) { return "client type " + clientRequestContext?.ClientType; }
        private static string Names(IEnumerable<License> licenses)                    { return "licences " + string.Join(", ", (licenses ?? new License[0]).Select(license => license?.Name)); }
        private static string Count<T>(IEnumerable<T> items, string what)             { return (items ?? new T[0]).Count() + " " + what; }

        /// <summary>
        /// Answers each licence with a use of it that is denied.
        /// </summary>
        private static LicenseUseToken[] Refuse(IEnumerable<License> licenses)
        {
            return (licenses ?? new License[0]).Select(license => new LicenseUseToken { License = license, AuthorizationStatus = AuthorizationStatus.AuthorizationDenied }).ToArray();
        }
    }

    /// <summary>
    /// Hosts the stand-in at a net.tcp URI, over the binding that the proxy factory builds.
    /// </summary>
    public static class LicenseServiceHost
    {
        public static ServiceHost Open(Uri uri)
        {
            ServiceHost host = new ServiceHost(new LicenseService(), uri);
            host.AddServiceEndpoint(typeof(ILicenseService), LicenseServiceProxyFactory.Create(uri).Endpoint.Binding, uri);
            host.Open();
            return host;
        }

        /// <summary>
        /// Listens at the URI given as the first argument until the process is stopped.
        /// </summary>
        public static void Main(string[] args)
        {
            Uri uri = new Uri(args[0]);
            Open(uri);
            Console.WriteLine("Licence server stand-in listening on " + uri);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
