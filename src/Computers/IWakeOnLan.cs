using System;
using System.Threading;
using System.Threading.Tasks;

namespace QuabeNix.ZALVOTOInventory.Computers
{
    /// <summary>
    /// Work that may wake its computer before it runs.
    /// </summary>
    internal interface IWakeOnLan
    {
        ComputerId ComputerId { get; }

        TimeSpan Timeout { get; }

        Task<bool> HeartbeatAsync(CancellationToken cancellationToken);

        Task<bool> SendWakeAsync(CancellationToken cancellationToken);
    }
}
