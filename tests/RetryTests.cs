/*
 * Tests that a license service proxy recovers from dropped connections by retrying on a new raw
 * proxy, checked through the "retrying on a new raw proxy" lines it traces. Each test adds a
 * collecting listener to the process-wide Trace.Listeners and removes it in finally.
 */
#region Using directives

using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading.Tasks;

using Sage.ELNETIA.Licensing.Interfaces;
using Sage.ELNETIA.Licensing.Proxy;
using Sage.ELNETIA.Licensing.Stubs;

using Xunit;

#endregion

namespace Sage.ELNETIA.Licensing.Tests
{
    public class RetryTests
    {
        /// <summary>
        /// Keeps the lines that VerboseTrace writes, so a test can see each retry.
        /// </summary>
        private sealed class CollectingTraceListener : TraceListener
        {
            /// <summary>
            /// A concurrent queue, since the proxy call can run on a thread-pool thread.
            /// </summary>
            public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();

            /// <summary>
            /// Partial writes are dropped; only whole lines from WriteLine are kept and matched.
            /// </summary>
            public override void Write(string message)     { }
            public override void WriteLine(string message) { Lines.Enqueue(message); }
        }

        internal static Uri FreeLocalhostUri()
        {
            // Port 0 lets the OS pick a free loopback port, which is released before the URI is
            // returned.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return new Uri("net.tcp://localhost:" + port + "/LicenseService");
        }

        [Fact]
        public async Task CallWithNothingListeningIsRetriedThenThrows()
        {
            CollectingTraceListener listener = new CollectingTraceListener();
            Trace.Listeners.Add(listener);
            try
            {
                LicenseServiceProxy proxy = LicenseServiceProxyFactory.Create(FreeLocalhostUri());
                Task call = Task.Run(() => proxy.GetRegistrationInfo());

                // WhenAny returns whichever task ends first, so this fails if the call takes more
                // than 60 seconds.
                Assert.Same(call, await Task.WhenAny(call, Task.Delay(TimeSpan.FromSeconds(60))));
                // The task's AggregateException wraps the real error; null here means the call
                // succeeded, which fails the next assert.
                Exception failure = call.Exception?.InnerException;
                Assert.True(failure is CommunicationException || failure is SocketException, "unexpected outcome: " + failure);
                // The test requires exactly two retry lines to be traced before the call fails.
                Assert.Equal(2, listener.Lines.Count(line => line.Contains("retrying on a new raw proxy")));
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
        }

        [Fact]
        public void CallAfterTheServiceRestartsAnswersOnANewRawProxy()
        {
            CollectingTraceListener listener = new CollectingTraceListener();
            Uri                     uri      = FreeLocalhostUri();
            ServiceHost             host     = LicenseServiceHost.Open(uri);
            Trace.Listeners.Add(listener);
            try
            {
                LicenseServiceProxy proxy = LicenseServiceProxyFactory.Create(uri);
                proxy.SetAllocationModeToAll(new Product { Name = "Payroll" });
                // Aborting the host breaks the proxy's open channel, so the next call fails first.
                host.Abort();
                host = LicenseServiceHost.Open(uri);

                proxy.GetRegistrationInfo();

                // Only the post-restart call's entry is expected, with its trailing space.
                Assert.Equal(new[] { "GetRegistrationInfo " }, proxy.GetEventLogEntries().Select(entry => entry.Message));
                Assert.Contains(listener.Lines, line => line.Contains("retrying on a new raw proxy"));
            }
            finally
            {
                Trace.Listeners.Remove(listener);
                // This aborts the reopened host; the first host was already aborted.
                host.Abort();
            }
        }
    }
}
