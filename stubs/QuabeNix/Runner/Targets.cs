// Replacement of the maker's QuabeNix framework: target names and the runner's target settings.
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using QuabeNix.Data;

namespace QuabeNix.Runner
{
    public static class TargetNames
    {
        /// <summary>
        /// Resolves the host name; a name that does not resolve gives an entry without addresses.
        /// </summary>
        public static IPHostEntry Lookup(string hostName)
        {
            try
            {
                return Dns.GetHostEntry(hostName);
            }
            catch (Exception)
            {
                return new IPHostEntry { HostName = hostName, Aliases = new string[0], AddressList = new IPAddress[0] };
            }
        }

        /// <summary>
        /// The entry narrowed to its first address that answers a ping, or unchanged when none
        /// does.
        /// </summary>
        public static IPHostEntry ResolveSingleOnlineAddress(IPHostEntry entry)
        {
            using (var ping = new Ping())
            {
                foreach (var address in entry.AddressList)
                {
                    try
                    {
                        if (ping.Send(address, 1000)?.Status == IPStatus.Success)
                        {
                            return new IPHostEntry { HostName = entry.HostName, Aliases = entry.Aliases, AddressList = new[] { address } };
                        }
                    }
                    catch (PingException)
                    {
                    }
                }
            }
            return entry;
        }
    }

    /// <summary>
    /// A host name as its short name and its fully qualified name.
    /// </summary>
    public sealed class TargetHostName
    {
        public TargetHostName(string hostName)
        {
            FullyQualifiedName = hostName;
            ShortName = hostName.Contains(".") && !IPAddress.TryParse(hostName, out _) ? hostName.Substring(0, hostName.IndexOf('.')) : hostName;
        }

        public string ShortName { get; }

        public string FullyQualifiedName { get; }

        public override bool Equals(object obj)
        {
            var other = obj is TargetHostName name ? name.ShortName : obj is string text ? new TargetHostName(text).ShortName : null;
            return string.Equals(ShortName, other, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode() => ShortName.ToUpperInvariant().GetHashCode();
    }

    public interface ITargetServiceSettings
    {
    }

    public sealed class TargetServiceSettings : ITargetServiceSettings
    {
        public static TargetServiceSettings Current { get; } = new TargetServiceSettings();

        public bool DisableFileSystemWatcher => SettingsTable.Get("TargetServiceSettings.DisableFileSystemWatcher", false);
    }
}
