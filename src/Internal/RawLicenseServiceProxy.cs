/*
 * Forwards each ILicenseService operation one-to-one to the typed channel that ClientBase builds
 * for the given binding and endpoint address, passing arguments and results through unchanged. It
 * keeps no state beyond what ClientBase holds and adds no retry or context of its own. A
 * ClientBase whose channel has faulted cannot be used again, so a wrapper that wants to recover,
 * as RetryClientBase does with its raw proxy, must abort this object and build a new one rather
 * than call it again.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;

using Sage.ELNETIA.Licensing.Interfaces;

#endregion

namespace Sage.ELNETIA.Licensing.Proxy.Internal
{
    /// <summary>
    /// The WCF client that LicenseServiceProxy wraps: each operation goes straight to the channel,
    /// with no retry of its own.
    /// </summary>
    public sealed class RawLicenseServiceProxy : ClientBase<ILicenseService>, ILicenseService
    {
        /// <summary>
        /// Only stores the binding and address through ClientBase; nothing is sent here, and the
        /// channel opens on the first operation unless Open is called first.
        /// </summary>
        public RawLicenseServiceProxy(Binding binding, EndpointAddress endpointAddress) : base(binding, endpointAddress) { }

        /// <summary>
        /// Channel is ClientBase's ILicenseService channel. Each member below hands back whatever
        /// the service answered, so a CommunicationException, TimeoutException or FaultException
        /// reaches the caller untouched.
        /// </summary>
        public RegistrationInfo                GetRegistrationInfo() { return Channel.GetRegistrationInfo(); }
        public void                            UpdateRegistrationInfo(RegistrationInfo registrationInfo) { Channel.UpdateRegistrationInfo(registrationInfo); }
        public IEnumerable<CheckOutInfo>       GetCheckOutInfo() { return Channel.GetCheckOutInfo(); }
        public CheckOutInfo                    GetCheckOutInfoForClient(ClientRequestContext clientRequestContext) { return Channel.GetCheckOutInfoForClient(clientRequestContext); }
        public IEnumerable<LicenseUseToken>    GetCheckOutTokensForClient(ClientRequestContext clientRequestContext) { return Channel.GetCheckOutTokensForClient(clientRequestContext); }
        public IEnumerable<LicenseUseToken>    GetRequestedUsesForClient(ClientRequestContext clientRequestContext) { return Channel.GetRequestedUsesForClient(clientRequestContext); }
        public ServerStatusInfo                GetServerStatusInfo(Product product) { return Channel.GetServerStatusInfo(product); }
        public void                            EnableInstalledLicense(License license, bool enabled) { Channel.EnableInstalledLicense(license, enabled); }
        public void                            SetAllocationModeToAll(Product product) { Channel.SetAllocationModeToAll(product); }
        public void                            SetAllocationModeToRequestedUseCountsOnly(Product product, IEnumerable<RequestedUseCountAllocation> requests) { Channel.SetAllocationModeToRequestedUseCountsOnly(product, requests); }
        public UpdateEntitlementsResult        UpdateEntitlements(Product product) { return Channel.UpdateEntitlements(product); }
        public DeauthorizeLicenseServerResult  DeauthorizeLicenseServer(Product product) { return Channel.DeauthorizeLicenseServer(product); }
        public IEnumerable<GrantedUserContext> GetGrantedUserContexts(Product product) { return Channel.GetGrantedUserContexts(product); }
        public IEnumerable<EventLogEntry>      GetEventLogEntries() { return Channel.GetEventLogEntries(); }
        public void                            ClearEventLogEntries() { Channel.ClearEventLogEntries(); }
        public IEnumerable<LicenseInfo>        GetInstalledLicenseInfo(Product product) { return Channel.GetInstalledLicenseInfo(product); }
        public IEnumerable<Feature>            GetFeaturesForLicenses(IEnumerable<License> licenses) { return Channel.GetFeaturesForLicenses(licenses); }
        /// <summary>
        /// The caller must fill in the ClientRequestContext; this class supplies none, unlike the
        /// LicenseServiceProxy calls in the tests, which pass none.
        /// </summary>
        public IEnumerable<LicenseUseToken>    RequestUses(ClientRequestContext clientRequestContext, IEnumerable<License> licenses) { return Channel.RequestUses(clientRequestContext, licenses); }
        public CheckOutResults                 UpdateAllocationAndCheckOut(Product product, ClientRequestContext clientRequestContext, IEnumerable<LicenseInfo> originalLicenseInfos, IEnumerable<LicenseUseToken> checkOutUseTokens) { return Channel.UpdateAllocationAndCheckOut(product, clientRequestContext, originalLicenseInfos, checkOutUseTokens); }
        public Guid                            UpdateAllocationAndCheckIn(Product product, ClientRequestContext clientRequestContext, IEnumerable<LicenseInfo> originalLicenseInfos, IEnumerable<LicenseUseToken> checkInUseTokens) { return Channel.UpdateAllocationAndCheckIn(product, clientRequestContext, originalLicenseInfos, checkInUseTokens); }
        public IEnumerable<LicenseUseToken>    CheckOutUses(IEnumerable<LicenseUseToken> existingUseTokens) { return Channel.CheckOutUses(existingUseTokens); }
        public void                            CheckInUses(IEnumerable<LicenseUseToken> existingUseTokens) { Channel.CheckInUses(existingUseTokens); }
        public void                            RenewUses(IEnumerable<LicenseUseToken> licenseUses) { Channel.RenewUses(licenseUses); }
        /// <summary>
        /// Even these void relays block until the service replies, so a failure on the service side
        /// shows here as an exception.
        /// </summary>
        public void                            RelinquishUses(IEnumerable<LicenseUseToken> licenseUses) { Channel.RelinquishUses(licenseUses); }
        public AuthorizationStatus             GetAuthorizationStatus(ClientRequestContext clientRequestContext, Feature feature) { return Channel.GetAuthorizationStatus(clientRequestContext, feature); }
        public bool                            IsUseAuthorized(LicenseUseToken licenseUseToken) { return Channel.IsUseAuthorized(licenseUseToken); }
    }
}
