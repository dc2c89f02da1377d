/*
 * Declares the WCF service contract that both ends share: RawLicenseServiceProxy implements it by
 * relaying to its channel, LicenseServiceHost exposes LicenseService at an endpoint for it, and
 * the tests reach the same operations through LicenseServiceProxy. Every member carries
 * OperationContract and none is marked one-way, so each call is a request that waits for a reply,
 * including the void ones. Arguments and results travel through the data contract serializer, so
 * any new parameter type needs DataContract and DataMember, as the types in DataContracts.cs have.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.ServiceModel;

#endregion

namespace Sage.ELNETIA.Licensing.Interfaces
{
    /// <summary>
    /// The licensing service's contract, as LicenseServiceProxy calls it.
    /// </summary>
    [ServiceContract]
    public interface ILicenseService
    {
        [OperationContract] RegistrationInfo                GetRegistrationInfo();
        [OperationContract] void                            UpdateRegistrationInfo(RegistrationInfo registrationInfo);
        [OperationContract] IEnumerable<CheckOutInfo>       GetCheckOutInfo();
        /// <summary>
        /// Operations that take a ClientRequestContext name the asking client by its ClientType and
        /// ProfileData; the others identify nothing about the caller.
        /// </summary>
        [OperationContract] CheckOutInfo                    GetCheckOutInfoForClient(ClientRequestContext clientRequestContext);
        [OperationContract] IEnumerable<LicenseUseToken>    GetCheckOutTokensForClient(ClientRequestContext clientRequestContext);
        [OperationContract] IEnumerable<LicenseUseToken>    GetRequestedUsesForClient(ClientRequestContext clientRequestContext);
        [OperationContract] ServerStatusInfo                GetServerStatusInfo(Product product);
        [OperationContract] void                            EnableInstalledLicense(License license, bool enabled);
        [OperationContract] void                            SetAllocationModeToAll(Product product);
        [OperationContract] void                            SetAllocationModeToRequestedUseCountsOnly(Product product, IEnumerable<RequestedUseCountAllocation> requests);
        [OperationContract] UpdateEntitlementsResult        UpdateEntitlements(Product product);
        [OperationContract] DeauthorizeLicenseServerResult  DeauthorizeLicenseServer(Product product);
        [OperationContract] IEnumerable<GrantedUserContext> GetGrantedUserContexts(Product product);
        [OperationContract] IEnumerable<EventLogEntry>      GetEventLogEntries();
        /// <summary>
        /// ClearEventLogEntries empties the same log that GetEventLogEntries returns, so entries
        /// read after a clear show only later calls.
        /// </summary>
        [OperationContract] void                            ClearEventLogEntries();
        [OperationContract] IEnumerable<LicenseInfo>        GetInstalledLicenseInfo(Product product);
        [OperationContract] IEnumerable<Feature>            GetFeaturesForLicenses(IEnumerable<License> licenses);
        /// <summary>
        /// The answer is a set of LicenseUseToken values, each carrying a License and its
        /// AuthorizationStatus. These tokens are what CheckOutUses, CheckInUses, RenewUses,
        /// RelinquishUses and IsUseAuthorized take back, so a caller must keep them between calls.
        /// </summary>
        [OperationContract] IEnumerable<LicenseUseToken>    RequestUses(ClientRequestContext clientRequestContext, IEnumerable<License> licenses);
        [OperationContract] CheckOutResults                 UpdateAllocationAndCheckOut(Product product, ClientRequestContext clientRequestContext, IEnumerable<LicenseInfo> originalLicenseInfos, IEnumerable<LicenseUseToken> checkOutUseTokens);
        [OperationContract] Guid                            UpdateAllocationAndCheckIn(Product product, ClientRequestContext clientRequestContext, IEnumerable<LicenseInfo> originalLicenseInfos, IEnumerable<LicenseUseToken> checkInUseTokens);
        /// <summary>
        /// A refusal comes back as the AuthorizationStatus inside the returned tokens, not as a
        /// fault.
        /// </summary>
        [OperationContract] IEnumerable<LicenseUseToken>    CheckOutUses(IEnumerable<LicenseUseToken> existingUseTokens);
        [OperationContract] void                            CheckInUses(IEnumerable<LicenseUseToken> existingUseTokens);
        [OperationContract] void                            RenewUses(IEnumerable<LicenseUseToken> licenseUses);
        [OperationContract] void                            RelinquishUses(IEnumerable<LicenseUseToken> licenseUses);
        [OperationContract] AuthorizationStatus             GetAuthorizationStatus(ClientRequestContext clientRequestContext, Feature feature);
        [OperationContract] bool                            IsUseAuthorized(LicenseUseToken licenseUseToken);
    }
}
