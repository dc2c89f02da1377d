/*
 * Wraps each license service operation in a call through the base class's invoker methods, and
 * keeps granted license uses alive in the background. RequestUses records granted, not-yet-renewed
 * tokens and the endpoint URI in static fields and starts a single renewal thread. That thread
 * wakes every three minutes, opens its own proxy through the factory and renews the whole recorded
 * list. RelinquishUses removes tokens from the list and stops the thread once the list is empty.
 * The static list, URI and thread are shared by every instance in the process and guarded by one
 * lock object.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;

using Sage.ELNETIA.Licensing.Interfaces;
using Sage.ELNETIA.Licensing.Proxy.Internal;
using Sage.ExtensionMethods;

#endregion

namespace Sage.ELNETIA.Licensing.Proxy
{
    public sealed class LicenseServiceProxy : Sage.ServiceModel.RetryClientBase<Sage.ELNETIA.Licensing.Interfaces.ILicenseService>
    {
        /// <summary>
        /// Guards _grantedLicenseUses, _licenseServiceUri and _useRenewalThread. Monitor locks are
        /// re-entrant, so StartupUseRenewalThread and ShutdownUseRenewalThread can take it again
        /// while their caller already holds it.
        /// </summary>
        private static readonly   object                                                _syncRoot                     = new object();
        /// <summary>
        /// Wait between renewal passes, which UseRenewalThread turns into a TimeSpan. A value of 3
        /// gives one pass each time a three-minute wait ends without a stop signal.
        /// </summary>
        private static readonly   int                                                   _useRenewalThresholdInMinutes = 3;
        /// <summary>
        /// Set to make the renewal thread leave its loop. It starts unsignaled and is reset before
        /// each new thread starts.
        /// </summary>
        private static readonly   ManualResetEvent                                      _stopUseRenewalThread         = new       ManualResetEvent(false);
        /// <summary>
        /// Tokens the renewal thread sends on each pass. RequestUses fills it and RelinquishUses
        /// empties it.
        /// </summary>
        private static readonly   List<Sage.ELNETIA.Licensing.Interfaces.LicenseUseToken>   _grantedLicenseUses           = new       List<Sage.ELNETIA.Licensing.Interfaces.LicenseUseToken>();
        /// <summary>
        /// Null while no renewal thread runs. It is non-null from the start of a thread until
        /// ShutdownUseRenewalThread has joined it.
        /// </summary>
        private static            Thread                                                _useRenewalThread;
        /// <summary>
        /// Listen URI of the proxy that last recorded granted uses. The renewal thread opens its
        /// own proxy at this address.
        /// </summary>
        private static            Uri                                                   _licenseServiceUri;
        
        /// <summary>
        /// The creation function goes to the base class, which builds the raw proxy that every call
        /// below goes through.
        /// </summary>
        public LicenseServiceProxy(Sage.ServiceModel.RetryClientBase<Interfaces.ILicenseService>.CreationFunction rawProxyCreationFunction) : base(rawProxyCreationFunction) { }

        public ServiceEndpoint Endpoint
        {
            // Reads the endpoint from the raw proxy. The raw proxy must be a
            // RawLicenseServiceProxy, or the as cast yields null.
            get { return (RawProxy as Sage.ELNETIA.Licensing.Proxy.Internal.RawLicenseServiceProxy).Endpoint; }
        }

        public RegistrationInfo GetRegistrationInfo()
        {
            // Pattern for every call here that returns a value: the lambda is passed to
            // RetvalCallRawProxy in the base class, and the object it returns is cast to the
            // declared result type.
            return (RegistrationInfo)RetvalCallRawProxy
                (
                    new RetvalMethodInvoker(() =>
                    {
                        return RawProxy.GetRegistrationInfo();
                    })
                );
        }

        public IEnumerable<CheckOutInfo> GetCheckOutInfo()
        {
            return (IEnumerable<CheckOutInfo>)RetvalCallRawProxy
                (
                    new RetvalMethodInvoker(() =>
                    {
                        return RawProxy.GetCheckOutInfo();
                    })
                );
        }

        public CheckOutInfo GetCheckOutInfoForClient()
        {
            // Reads the client type by reflection. It loads the assembly from
            // ClientTypeReaderAssembly, finds EmbeddedClientTypeReader, invokes its public static
            // parameterless Read and casts the result. This runs once before the call, so every
            // invocation of the lambda reuses the captured value.
            ClientType clientType = (ClientType)ClientTypeReaderAssembly.Load().GetType("Sage.ELNETIA.Licensing.EmbeddedClientTypeReader").InvokeMember("Read", BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod, null, null, new object[] { });

            return (CheckOutInfo)RetvalCallRawProxy
                (
                    new RetvalMethodInvoker(() =>
                    {
                        // A fresh request context with empty profile data is built each time the
                        // lambda runs.
                        return RawProxy.GetCheckOutInfoForClient(new ClientRequestContext(clientType, new Sage.ELNETIA.Licensing.Interfaces.ProfileData()));
                    })
                );
        }

        public IEnumerable<LicenseUseToken> GetCheckOutTokensForClient()
        {
            // Same reflective client-type lookup as in GetCheckOutInfoForClient, done once outside
            // the lambda.
            ClientType clientType = (ClientType)ClientTypeReaderAssembly.Load().GetType("Sage.ELNETIA.Licensing.EmbeddedClientTypeReader").InvokeMember("Read", BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod, null, null, new object[] { });

            return (IEnumerable<LicenseUseToken>)RetvalCallRawProxy
                (
                    new RetvalMethodInvoker(() =>
                    {
                        return RawProxy.GetCheckOutTokensForClient(new ClientRequestContext(clientType, new Sage.ELNETIA.Licensing.Interfaces.ProfileData()));
                    })
                );
        }

        public IEnumerable<LicenseUseToken> GetRequestedUsesForClient()
        {
            ClientType clientType = (ClientType)ClientTypeReaderAssembly.Load().GetType("Sage.ELNETIA.Licensing.EmbeddedClientTypeReader").InvokeMember("Read", BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod, null, null, new object[] { });

            return (IEnumerable<LicenseUseToken>)RetvalCallRawProxy
                (
                    new RetvalMethodInvoker(() =>
                    {
                        return RawProxy.GetRequestedUsesForClient(new ClientRequestContext(clientType, new Sage.ELNETIA.Licensing.Interfaces.ProfileData()));
                    })
                );
        }

        public void UpdateRegistrationInfo(RegistrationInfo registrationInfo)
        {
            // Pattern for calls without a result: the lambda goes to VoidCallRawProxy in the base
            // class.
            VoidCallRawProxy
                (
                    new VoidMethodInvoker(() =>
                    {
                        RawProxy.UpdateRegistrationInfo(registrationInfo);
                    })
                );
        }

        public ServerStatusInfo GetServerStatusInfo(Product product)
        {
            return (ServerStatusInfo)RetvalCallRawProxy
                (
                    new RetvalMethodInvoker(() =>
                    {
                        return RawProxy.GetServerStatusInfo(product);
                    })
                );
        }

        public void EnableInstalledLicense(Sage.ELNETIA.Licensing.Interfaces.License license, bool enabled)
        {
            VoidCallRawProxy
                (
                    new VoidMethodInvoker(() =>
                    {
                        RawProxy.EnableInstalledLicense(license, enabled);
                    })
                );
        }

        public void SetAllocationModeToAll(Product product)
        {
            VoidCallRawProxy
                (
                    new VoidMethodInvoker(() =>
                    {
                        RawProxy.SetAllocationModeToAll(product);
                    })
                );
        }

        public void SetAllocationModeToRequestedUseCountsOnly(Product product, IEnumerable<RequestedUseCountAllocation> requests)
        {
            VoidCallRawProxy
                (
                    new VoidMethodInvoker(() =>
                    {
                        RawProxy.SetAllocationModeToRequestedUseCountsOnly(product, requests);
                    })
                );
        }

        public UpdateEntitlementsResult UpdateEntitlements(Product product)
        {
            return (UpdateEntitlementsResult)RetvalCallRawProxy
                (
                    new RetvalMethodInvoker(() =>
                    {
                        return RawProxy.UpdateEntitlements(product);
                    })
                );
        }

        public DeauthorizeLicenseServerResult DeauthorizeLicenseServer(Product product)
        {
            return (DeauthorizeLicenseServerResult)RetvalCallRawProxy
                (
                    new RetvalMethodInvoker(() =>
                    {
                        return RawProxy.DeauthorizeLicenseServer(product);
                    })
                );
        }

        public IEnumerable<GrantedUserContext> GetGrantedUserContexts(Product product)
        {
            return (IEnumerable<GrantedUserContext>)RetvalCallRawProxy
                (
                    new RetvalMethodInvoker(() =>
                    {
                        return RawProxy.GetGrantedUserContexts(product);
                    })
                );
        }

        public IEnumerable<EventLogEntry> GetEventLogEntries()
        {
            return (IEnumerable<EventLogEntry>)RetvalCallRawProxy
                (
                    new RetvalMethodInvoker(() =>
                    {
                        return RawProxy.GetEventLogEntries();
                    })
                );
        }

        public void ClearEventLogEntries()
        {
            VoidCallRawProxy
                (
                    new VoidMethodInvoker(() =>
                    {
                        RawProxy.ClearEventLogEntries();
                    })
                );
        }

        public IEnumerable<LicenseInfo> GetInstalledLicenseInfo(Product product)
        {
            return (IEnumerable<LicenseInfo>)RetvalCallRawProxy
                (
                    new RetvalMethodInvoker(() =>
                    {
                        return RawProxy.GetInstalledLicenseInfo(product);
                    })
                );
        }

        public IEnumerable<Feature> GetFeaturesForLicenses(IEnumerable<Sage.ELNETIA.Licensing.Interfaces.License> licenses)
        {
            return (IEnumerable<Feature>)RetvalCallRawProxy
                (
                    new RetvalMethodInvoker(() =>
                    {
                        return RawProxy.GetFeaturesForLicenses(licenses);
                    })
                );
        }        

        public IEnumerable<LicenseUseToken> RequestUses(IEnumerable<Sage.ELNETIA.Licensing.Interfaces.License> licenseTokens)
        {
            // The client type is read before the call and captured by the lambda, as in
            // GetCheckOutInfoForClient.
            ClientType clientType = (ClientType)ClientTypeReaderAssembly.Load().GetType("Sage.ELNETIA.Licensing.EmbeddedClientTypeReader").InvokeMember("Read", BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod, null, null, new object[] { });

            IEnumerable<LicenseUseToken> result = (IEnumerable<LicenseUseToken>)RetvalCallRawProxy
                (
                    new RetvalMethodInvoker(() =>
                    {
                        return RawProxy.RequestUses(new ClientRequestContext(clientType, new Sage.ELNETIA.Licensing.Interfaces.ProfileData()), licenseTokens);
                    })
                );

            // Only granted tokens are kept for renewal. The query is lazy, so Count and AddRange
            // each evaluate it against the result again.
            IEnumerable<LicenseUseToken> licensesActuallyChanged = result.Where(x => x.AuthorizationStatus == AuthorizationStatus.AuthorizationGranted);
            // With no granted token, nothing is recorded and no thread starts. For example, three
            // results with two granted, one of them already a renewed use, give a count of 2 and
            // add one token to the list.
            if (licensesActuallyChanged.Count() > 0)
            {
                lock (_syncRoot)
                {
                    // Overwrites any earlier URI, so the renewal thread renews the whole shared
                    // list against the endpoint of the latest granting proxy.
                    _licenseServiceUri = (RawProxy as Sage.ELNETIA.Licensing.Proxy.Internal.RawLicenseServiceProxy).Endpoint.ListenUri;
                    // Tokens already marked as renewed uses are left out of the list.
                    _grantedLicenseUses.AddRange(licensesActuallyChanged.Where(x => !x.IsRenewedUse));
                    // Called under the lock, which it takes again itself. It starts a thread only
                    // if none is running.
                    StartupUseRenewalThread();
                }
            }

            // Returns every token from the service, denied ones included.
            return result;
        }

        public CheckOutResults UpdateAllocationAndCheckOut(Product product, IEnumerable<LicenseInfo> originalLicenseInfos, IEnumerable<LicenseUseToken> checkOutUseTokens)
        {
            // Client type is looked up reflectively once and captured for the call.
            ClientType clientType = (ClientType)ClientTypeReaderAssembly.Load().GetType("Sage.ELNETIA.Licensing.EmbeddedClientTypeReader").InvokeMember("Read", BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod, null, null, new object[] { });

            return (CheckOutResults)RetvalCallRawProxy
                (
                    new RetvalMethodInvoker(() =>
                    {
                        return RawProxy.UpdateAllocationAndCheckOut(product, new ClientRequestContext(clientType, new Sage.ELNETIA.Licensing.Interfaces.ProfileData()), originalLicenseInfos, checkOutUseTokens);
                    })
                );
        }

        public Guid UpdateAllocationAndCheckIn(Product product, IEnumerable<LicenseInfo> originalLicenseInfos, IEnumerable<LicenseUseToken> checkInUseTokens)
        {
            ClientType clientType = (ClientType)ClientTypeReaderAssembly.Load().GetType("Sage.ELNETIA.Licensing.EmbeddedClientTypeReader").InvokeMember("Read", BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod, null, null, new object[] { });

            return (Guid)RetvalCallRawProxy
                (
                    new RetvalMethodInvoker(() =>
                    {
                        return RawProxy.UpdateAllocationAndCheckIn(product , new ClientRequestContext(clientType, new Sage.ELNETIA.Licensing.Interfaces.ProfileData()), originalLicenseInfos, checkInUseTokens);
                    })
                );
        }

        public IEnumerable<LicenseUseToken> CheckOutUses(IEnumerable<LicenseUseToken> existingUseTokens)
        {
            return (IEnumerable<LicenseUseToken>)RetvalCallRawProxy
                (
                    new RetvalMethodInvoker(() =>
                    {
                        return RawProxy.CheckOutUses(existingUseTokens);
                    })
                );
        }

        public void CheckInUses(IEnumerable<LicenseUseToken> existingUseTokens)
        {
            VoidCallRawProxy
                (
                    new VoidMethodInvoker(() =>
                    {
                        RawProxy.CheckInUses(existingUseTokens);
                    })
                );
        }           

        public void RenewUses(IEnumerable<LicenseUseToken> licenseUses)
        {
            VoidCallRawProxy
                (
                    new VoidMethodInvoker(() =>
                    {
                        RawProxy.RenewUses(licenseUses);
                    })
                );
        }             

        public void RelinquishUses(IEnumerable<LicenseUseToken> licenseUses)
        {
            lock (_syncRoot)
            {
                // Removes one list entry per token passed, matched by Equals. Tokens not in the
                // list are skipped here but are still sent to the service below.
                licenseUses.ForEach(lu => { if (_grantedLicenseUses.Contains(lu)) _grantedLicenseUses.Remove(lu); });
                // An empty list leaves nothing to renew, so the renewal thread is stopped. A later
                // grant in RequestUses starts a new one.
                if (_grantedLicenseUses.Count == 0)
                {
                    // Join runs while _syncRoot is held. The renewal loop takes the same lock only
                    // in short tries that stop once the stop event is set, so the join can
                    // complete.
                    ShutdownUseRenewalThread();
                }
            }

            // The service call runs after the lock is released, so a slow or failing call does not
            // block other threads that need the list.
            VoidCallRawProxy
                (
                    new VoidMethodInvoker(() =>
                    {
                        RawProxy.RelinquishUses(licenseUses);
                    })
                );
        }

        public AuthorizationStatus GetAuthorizationStatus(Feature feature)
        {
            return (AuthorizationStatus)RetvalCallRawProxy
                (
                    new RetvalMethodInvoker(() =>
                        {
                            // Builds its context from ClientType.Client directly rather than
                            // through the reflective lookup the other client calls use.
                            return RawProxy.GetAuthorizationStatus(new ClientRequestContext(ClientType.Client), feature);
                        })
                );
        }

        public bool IsUseAuthorized(LicenseUseToken licenseUseToken)
        {
            return (bool)RetvalCallRawProxy
                (
                    new RetvalMethodInvoker(() =>
                    {
                        return RawProxy.IsUseAuthorized(licenseUseToken);
                    })
                );
        }

        private static void StartupUseRenewalThread()
        {
            lock (LicenseServiceProxy._syncRoot)
            {
                // A second call while a thread runs does nothing, so repeated grants share one
                // thread.
                if (LicenseServiceProxy._useRenewalThread == null)
                {
                    Sage.Diagnostics.VerboseTrace.WriteLine(null, "starting thread");
                    // Clears a signal left by an earlier shutdown. Without it, the new thread
                    // would see the event set and exit at once.
                    LicenseServiceProxy._stopUseRenewalThread.Reset();
                    LicenseServiceProxy._useRenewalThread = new Thread(LicenseServiceProxy.UseRenewalThread);
                    // A background thread does not keep the process alive at exit.
                    LicenseServiceProxy._useRenewalThread.IsBackground = true;
                    LicenseServiceProxy._useRenewalThread.Name = "UseRenewalThread";
                    LicenseServiceProxy._useRenewalThread.Start();
                    Sage.Diagnostics.VerboseTrace.WriteLine(null, "'starting thread' completed");
                }
            }
        }

        private static void ShutdownUseRenewalThread()
        {
            lock (LicenseServiceProxy._syncRoot)
            {
                if (LicenseServiceProxy._useRenewalThread != null)
                {
                    Sage.Diagnostics.VerboseTrace.WriteLine(null, "stopping thread");
                    // Signalling first lets the thread's wait or its lock attempts return, so Join
                    // can finish.
                    LicenseServiceProxy._stopUseRenewalThread.Set();
                    LicenseServiceProxy._useRenewalThread.Join();
                    // Clearing the field lets StartupUseRenewalThread start a new thread later.
                    LicenseServiceProxy._useRenewalThread = null;
                    Sage.Diagnostics.VerboseTrace.WriteLine(null, "'stopping thread' completed");
                }
            }
        }

        private static void UseRenewalThread()
        {
            Sage.Diagnostics.VerboseTrace.WriteLine(null, "thread started");
            // A threshold of 3 becomes a TimeSpan of 0 hours, 3 minutes and 0 seconds.
            TimeSpan dueTime = new TimeSpan(0, LicenseServiceProxy._useRenewalThresholdInMinutes, 0);
            // WaitOne returns false on timeout, which runs a renewal pass. It returns true once
            // the stop event is set, which ends the loop.
            while (!LicenseServiceProxy._stopUseRenewalThread.WaitOne(dueTime))
            {
                Sage.Diagnostics.VerboseTrace.WriteLine(null, "timeout received, renewing active uses");
                // Holding the lock keeps the list from changing while RenewUses sends it. It is
                // taken in short tries that watch the stop event, because a shutdown holds the
                // lock while it joins this thread.
                bool lockTaken = false;
                // Tries the lock for 10 ms at a time and checks the stop event between tries.
                while (!lockTaken && !LicenseServiceProxy._stopUseRenewalThread.WaitOne(0))
                    Monitor.TryEnter(LicenseServiceProxy._syncRoot, 10, ref lockTaken);
                // Stop was signalled before the lock was taken, so the thread ends without
                // renewing.
                if (!lockTaken)
                    break;
                try
                {
                    try
                    {
                        LicenseServiceProxy licenseServiceProxy = null;
                        try
                        {
                            // Creates a new proxy for each pass at the URI saved by RequestUses,
                            // so the thread does not rely on any caller's proxy instance.
                            licenseServiceProxy = LicenseServiceProxyFactory.Create(LicenseServiceProxy._licenseServiceUri);
                            Sage.Diagnostics.VerboseTrace.WriteLine(null, "timeout received, renewing {1} active uses",  typeof(LicenseServiceProxy).FullName, _grantedLicenseUses.Count() );
                            // Sends the shared list itself, which cannot change during the call
                            // because this thread holds the lock.
                            licenseServiceProxy.RenewUses(LicenseServiceProxy._grantedLicenseUses);
                            licenseServiceProxy.Close();
                            // Nulling the proxy after a successful Close tells the finally block
                            // not to call Abort.
                            licenseServiceProxy = null;
                        }
                        finally
                        {
                            if (licenseServiceProxy != null)
                            {
                                // Reached only when creation succeeded but renewal or Close threw.
                                // Abort tears the channel down without a graceful close.
                                licenseServiceProxy.Abort();
                                licenseServiceProxy = null;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures are traced and the loop keeps running, so the next pass tries
                        // again.
                        TraceException(ex);
                    }
                }
                finally
                {
                    // Released in finally so that a failing pass cannot leave the lock held.
                    Monitor.Exit(LicenseServiceProxy._syncRoot);
                }
            }
            Sage.Diagnostics.VerboseTrace.WriteLine(null, "thread stopped");
        }

        private static void TraceException(Exception ex)
        {
            // Ends the recursion at the end of the inner-exception chain.
            if (ex == null)
                return;
            Sage.Diagnostics.VerboseTrace.WriteLine(null, "{0}{1}", ex.ToString(), ex.InnerException != null ? "\n\nInner exception:" : string.Empty);
            // Recurses down InnerException, writing each exception in turn from outermost to
            // innermost.
            LicenseServiceProxy.TraceException(ex.InnerException);
        }
    }
}
