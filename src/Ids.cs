/*
 * Typed row ids, each a thin sealed RowId subclass so that every table's key has its own type,
 * plus enums for where computers and scans come from.
 */
using System;
using QuabeNix.Data;

namespace QuabeNix.ZALVOTOInventory
{
    [Serializable]
    public sealed class ComputerId : RowId
    {
        public ComputerId(long value)
            : base(value)
        {
        }
    }

    [Serializable]
    public sealed class ComputerScanId : RowId
    {
        public ComputerScanId(long value)
            : base(value)
        {
        }
    }

    [Serializable]
    public sealed class ScanProfileId : RowId
    {
        public ScanProfileId(long value)
            : base(value)
        {
        }
    }

    [Serializable]
    public sealed class RemoteCommandId : RowId
    {
        public RemoteCommandId(long value)
            : base(value)
        {
        }
    }

    [Serializable]
    public sealed class RemoteCommandComputerId : RowId
    {
        public RemoteCommandComputerId(long value)
            : base(value)
        {
        }
    }

    public enum ComputerAddedFrom
    {
        Manual,
        NetworkDiscovery,
        ActiveDirectory
    }

    /// <summary>
    /// ComputerScan reads Source by member name with Enum.Parse, so renaming a member makes stored
    /// rows fail to open.
    /// </summary>
    public enum ComputerScanSource
    {
        Manual,
        Scheduled,
        NetworkDiscovery,
        Ipv6Scan
    }
}
