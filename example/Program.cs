#region Using directives

using System;
using System.Collections.Generic;
using System.Linq;

using Sage.ELNETIA.Licensing.Interfaces;
using Sage.ELNETIA.Licensing.Proxy;

#endregion

namespace Sage.ELNETIA.Licensing.Example
{
    /// <summary>
    /// Requests uses of the licences named on the command line, prints the answers, gives the uses
    /// back and prints the service's event log.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: Example.exe <service URI> <licence name>...");
                return;
            }

            LicenseServiceProxy proxy = LicenseServiceProxyFactory.Create(new Uri(args[0]));

            IEnumerable<LicenseUseToken> uses = proxy.RequestUses(args.Skip(1).Select(name => new License { Name = name }).ToArray());
            foreach (LicenseUseToken use in uses)
            {
                Console.WriteLine("{0}: {1}", use.License.Name, use.AuthorizationStatus);
            }
            proxy.RelinquishUses(uses);

            foreach (EventLogEntry entry in proxy.GetEventLogEntries())
            {
                Console.WriteLine(entry.Message);
            }
            proxy.Close();
        }
    }
}
