using System;
using System.Threading;
using System.Threading.Tasks;
using QuabeNix.Service;
using QuabeNix.ZALVOTOInventory.Computers;

namespace QuabeNix.ZALVOTOInventory
{
    /// <summary>
    /// Wakes computers: each queued item's wake is sent once, then its heartbeat is checked until
    /// it answers or its timeout passes.
    /// </summary>
    internal sealed class WolThread : ServiceThread
    {
        public WolThread()
            : base(TimeSpan.FromSeconds(1))
        {
        }

        public Task<bool> AddAsync(IWakeOnLan item, CancellationToken cancellationToken) => throw new NotImplementedException();

        protected override void Execute()
        {
        }
    }
}
