#region Using directives

using System.Runtime.Serialization;

#endregion

namespace Sage.ELNETIA.Licensing.Interfaces
{
    /// <summary>
    /// The service's answer to a request for a use, a feature or a renewal.
    /// </summary>
    public enum AuthorizationStatus
    {
        AuthorizationGranted,
        AuthorizationDenied
    }

    /// <summary>
    /// The kind of program that makes a request. The library embeds its own as a resource, which
    /// EmbeddedClientTypeReader reads.
    /// </summary>
    public enum ClientType
    {
        Client
    }

    /// <summary>
    /// A use of a license, as the service answered it.
    /// </summary>
    [DataContract]
    public sealed class LicenseUseToken
    {
        [DataMember] public License             License             { get; set; }
        [DataMember] public AuthorizationStatus AuthorizationStatus { get; set; }
        /// <summary>
        /// True when the token renews a use that was granted before, rather than granting a new one.
        /// </summary>
        [DataMember] public bool                IsRenewedUse        { get; set; }
    }

    /// <summary>
    /// Who makes a client-context call: the client type and the profile it runs under.
    /// </summary>
    [DataContract]
    public sealed class ClientRequestContext
    {
        public ClientRequestContext(ClientType clientType) : this(clientType, new ProfileData()) { }

        public ClientRequestContext(ClientType clientType, ProfileData profileData)
        {
            ClientType  = clientType;
            ProfileData = profileData;
        }

        [DataMember] public ClientType  ClientType  { get; private set; }
        [DataMember] public ProfileData ProfileData { get; private set; }
    }

    [DataContract] public sealed class ProfileData { }

    [DataContract] public sealed class Product          { [DataMember] public string Name    { get; set; } }
    [DataContract] public sealed class License          { [DataMember] public string Name    { get; set; } }
    [DataContract] public sealed class Feature          { [DataMember] public string Name    { get; set; } }
    [DataContract] public sealed class RegistrationInfo { [DataMember] public string Name    { get; set; } }
    [DataContract] public sealed class EventLogEntry    { [DataMember] public string Message { get; set; } }

    [DataContract] public sealed class CheckOutInfo                   { }
    [DataContract] public sealed class ServerStatusInfo               { }
    [DataContract] public sealed class LicenseInfo                    { }
    [DataContract] public sealed class RequestedUseCountAllocation    { }
    [DataContract] public sealed class UpdateEntitlementsResult       { }
    [DataContract] public sealed class DeauthorizeLicenseServerResult { }
    [DataContract] public sealed class GrantedUserContext             { }
    [DataContract] public sealed class CheckOutResults                { }
}
