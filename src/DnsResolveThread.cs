/*
 * Every 30 seconds, finds computers whose stored name equals their IP address and does a reverse
 * DNS lookup for each one. When the lookup returns a host name, the computer's Name is set to the
 * text before '.' and its Hostname to the full host name. Rows that fail keep their IP name and
 * are tried again on the next pass.
 */
using System;
using System.Net;
using QuabeNix.Data;
using QuabeNix.Net;
using QuabeNix.Service;

namespace QuabeNix.ZALVOTOInventory
{
    internal sealed class DnsResolveThread : ServiceThread
    {
        private static readonly TimeSpan DnsCheckInterval = TimeSpan.FromSeconds(30);

        public DnsResolveThread() : base(DnsCheckInterval)
        {
        }

        protected override void Execute()
        {
            if (StoppingToken.IsCancellationRequested)
            {
                return;
            }

            using (var connection = DatabaseManager.Current.Connect())
            {
                var query = @"select ComputerId, IPAddress from computers where IPAddress = Name";

                foreach (var row in connection.Query(query))
                {
                    var id = row["ComputerId"].AsRowId<ComputerId>();
                    var ipAddress = row["IPAddress"].AsString().AsIpAddress();
                    IPHostEntry lookup = null;

                    // The row is skipped when the IP does not parse, the lookup fails, the id is
                    // missing or no host name comes back.
                    if (ipAddress != null && Network.TryLookupHostEntry(ipAddress, ref lookup) && id != null && lookup.HostName != null)
                    {
                        var name = lookup.HostName.SubstringBefore('.');
                        connection.Execute("update Computers set Name = @1, Hostname = @2 where ComputerId = @0",
                            id, name, lookup.HostName);
                    }
                }
            }
        }
    }
}
