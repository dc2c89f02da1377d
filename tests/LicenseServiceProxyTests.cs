/*
 * Checks end to end that each LicenseServiceProxy operation reaches the service with its
 * arguments. Every test hosts a fresh LicenseService and compares that service's event log with
 * the calls it made. Run opens the host on a URI from RetryTests.FreeLocalhostUri and builds the
 * proxy with LicenseServiceProxyFactory at the host's first base address. It then runs the test's
 * job and reads the log through the same proxy before closing it and aborting the host. Each
 * logged message is the operation name, a space, and the arguments joined by commas, so the
 * expected strings spell out what the service received, in call order.
 */
#region Using directives

using System;
using System.Linq;
using System.ServiceModel;

using Sage.ELNETIA.Licensing.Interfaces;
using Sage.ELNETIA.Licensing.Proxy;
using Sage.ELNETIA.Licensing.Stubs;

using Xunit;

#endregion

namespace Sage.ELNETIA.Licensing.Tests
{
    /// <summary>
    /// Each job goes through the factory's proxy to the licence-server stand-in on a free port, and
    /// the stand-in's event log shows what reached it.
    /// </summary>
    public class LicenseServiceProxyTests
    {
        /// <summary>
        /// These read-only fixtures are shared by every test. The token in _tokens sets no
        /// AuthorizationStatus, so it holds the enum's first value, AuthorizationGranted. The
        /// denied status that CheckOutUses returns for it therefore comes from the service's
        /// answer, not from the token sent.
        /// </summary>
        private static readonly Product           _payroll  = new Product { Name = "Payroll" };
        private static readonly License           _standard = new License { Name = "Standard" };
        private static readonly License           _premium  = new License { Name = "Premium" };
        private static readonly LicenseUseToken[] _tokens   = { new LicenseUseToken { License = _standard } };

        /// <summary>
        /// Runs the job against a newly hosted stand-in and gives back its event log.
        /// </summary>
        private static string[] Run(Action<LicenseServiceProxy> job)
        {
            // Open builds a new LicenseService each time, so every test starts with an empty event
            // log and no registration info left from another test.
            ServiceHost host = LicenseServiceHost.Open(RetryTests.FreeLocalhostUri());
            try
            {
                LicenseServiceProxy proxy = LicenseServiceProxyFactory.Create(host.BaseAddresses[0]);
                job(proxy);
                // The log is read before Close through the same proxy. GetEventLogEntries adds no
                // entry of its own, so the array holds only the job's calls.
                string[] log = Messages(proxy);
                proxy.Close();
                return log;
            }
            finally
            {
                // Runs even when the job or an assertion inside it throws; in that case the proxy
                // is left unclosed and only the host is aborted.
                host.Abort();
            }
        }

        private static string[] Messages(LicenseServiceProxy proxy)
        {
            return proxy.GetEventLogEntries().Select(entry => entry.Message).ToArray();
        }

        [Fact]
        public void RegistrationInfoSentIsGivenBack()
        {
            RegistrationInfo registrationInfo = null;
            // The result is copied out through the captured variable and checked after Run
            // returns, when the host is already gone. The service answers with the
            // RegistrationInfo it was last sent.
            Run(proxy => { proxy.UpdateRegistrationInfo(new RegistrationInfo { Name = "Acme" }); registrationInfo = proxy.GetRegistrationInfo(); });
            Assert.Equal("Acme", registrationInfo.Name);
        }

        [Fact]
        public void QueriesAnswerAndSendTheirArguments()
        {
            string[] log = Run(proxy =>
            {
                Assert.NotNull(proxy.GetServerStatusInfo(_payroll));
                Assert.Empty(proxy.GetInstalledLicenseInfo(_payroll));
                Assert.Empty(proxy.GetFeaturesForLicenses(new[] { _standard, _premium }));
                Assert.Empty(proxy.GetGrantedUserContexts(_payroll));
                Assert.Empty(proxy.GetCheckOutInfo());
            });
            // GetCheckOutInfo logs no arguments, so its message is the name, the separating space
            // and an empty join: "GetCheckOutInfo ".
            Assert.Equal(new[] { "GetServerStatusInfo Payroll", "GetInstalledLicenseInfo Payroll", "GetFeaturesForLicenses licences Standard, Premium", "GetGrantedUserContexts Payroll", "GetCheckOutInfo " }, log);
        }

        [Fact]
        public void AdministrationSendsItsArguments()
        {
            string[] log = Run(proxy =>
            {
                proxy.EnableInstalledLicense(_standard, true);
                proxy.SetAllocationModeToAll(_payroll);
                proxy.SetAllocationModeToRequestedUseCountsOnly(_payroll, new[] { new RequestedUseCountAllocation() });
                Assert.NotNull(proxy.UpdateEntitlements(_payroll));
                Assert.NotNull(proxy.DeauthorizeLicenseServer(_payroll));
            });
            // The bool argument prints as True. The one-element allocation array is logged only by
            // its count, giving "Payroll, 1 requests".
            Assert.Equal(new[] { "EnableInstalledLicense Standard, True", "SetAllocationModeToAll Payroll", "SetAllocationModeToRequestedUseCountsOnly Payroll, 1 requests", "UpdateEntitlements Payroll", "DeauthorizeLicenseServer Payroll" }, log);
        }

        [Fact]
        public void EventLogListsCallsInOrderUntilCleared()
        {
            string[] before = null;
            string[] after  = Run(proxy =>
            {
                proxy.SetAllocationModeToAll(_payroll);
                proxy.GetRegistrationInfo();
                before = Messages(proxy);
                proxy.ClearEventLogEntries();
            });
            Assert.Equal(new[] { "SetAllocationModeToAll Payroll", "GetRegistrationInfo " }, before);
            // after is what Run reads once the job has cleared the log; it is empty because
            // reading the log is not itself logged.
            Assert.Empty(after);
        }

        [Fact]
        public void ClientContextCallsSendTheEmbeddedClientType()
        {
            string[] log = Run(proxy =>
            {
                Assert.NotNull(proxy.GetCheckOutInfoForClient());
                Assert.Empty(proxy.GetCheckOutTokensForClient());
                Assert.Empty(proxy.GetRequestedUsesForClient());
            });
            // The expected client type is taken from the embedded resource, and none of the three
            // calls passes a ClientRequestContext. The expected lines therefore hold only if the
            // proxy itself sends that type.
            string clientType = "client type " + EmbeddedClientTypeReader.Read();
            Assert.Equal(new[] { "GetCheckOutInfoForClient " + clientType, "GetCheckOutTokensForClient " + clientType, "GetRequestedUsesForClient " + clientType }, log);
        }

        [Fact]
        public void RequestedUsesAreRefusedAndRelinquished()
        {
            string[] log = Run(proxy =>
            {
                LicenseUseToken[] uses = proxy.RequestUses(new[] { _standard, _premium }).ToArray();
                // Answers come back in request order, one per licence, so Standard then Premium.
                Assert.Equal(new[] { "Standard", "Premium" }, uses.Select(use => use.License.Name));
                Assert.All(uses, use => Assert.Equal(AuthorizationStatus.AuthorizationDenied, use.AuthorizationStatus));
                proxy.RelinquishUses(uses);
            });
            // RequestUses logs the client type and then the licence names. RelinquishUses logs
            // only how many tokens it got, here the 2 answers.
            Assert.Equal(new[] { "RequestUses client type Client, licences Standard, Premium", "RelinquishUses 2 tokens" }, log);
        }

        [Fact]
        public void CheckingOutAndInIsRefused()
        {
            string[] log = Run(proxy =>
            {
                // The empty LicenseInfo array is still sent and is logged as "0 licence infos";
                // the check-in answers Guid.Empty.
                Assert.NotNull(proxy.UpdateAllocationAndCheckOut(_payroll, new LicenseInfo[0], _tokens));
                Assert.Equal(Guid.Empty, proxy.UpdateAllocationAndCheckIn(_payroll, new[] { new LicenseInfo() }, _tokens));
                // Single holds because the service answers each token sent with one refused use of
                // its licence, and _tokens has exactly one token.
                Assert.Equal(AuthorizationStatus.AuthorizationDenied, proxy.CheckOutUses(_tokens).Single().AuthorizationStatus);
                proxy.CheckInUses(_tokens);
            });
            Assert.Equal(new[] { "UpdateAllocationAndCheckOut Payroll, client type Client, 0 licence infos, 1 tokens", "UpdateAllocationAndCheckIn Payroll, client type Client, 1 licence infos, 1 tokens", "CheckOutUses 1 tokens", "CheckInUses 1 tokens" }, log);
        }

        [Fact]
        public void AuthorizationIsDeniedAndRenewalReachesTheService()
        {
            string[] log = Run(proxy =>
            {
                // The feature's name is logged after the client type, which the proxy adds again
                // here since the test passes none.
                Assert.Equal(AuthorizationStatus.AuthorizationDenied, proxy.GetAuthorizationStatus(new Feature { Name = "Reports" }));
                Assert.False(proxy.IsUseAuthorized(_tokens[0]));
                proxy.RenewUses(_tokens);
            });
            Assert.Equal(new[] { "GetAuthorizationStatus client type Client, Reports", "IsUseAuthorized Standard", "RenewUses 1 tokens" }, log);
        }
    }
}
