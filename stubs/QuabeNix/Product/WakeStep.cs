// Replacement of the maker's QuabeNix framework: the wake step that runs a wake request on a
// relay computer through the runner.
using System;
using QuabeNix.ZALVOTOInventory;

namespace QuabeNix.Product
{
    internal sealed class WakeStep : IDisposable
    {
        public WakeStep(TempFile xmlFile, Computer remoteComputer)
        {
        }

        public bool IsFinished => throw new NotImplementedException();

        public void Start() => throw new NotImplementedException();

        public void Abort() => throw new NotImplementedException();

        public void HardAbort() => throw new NotImplementedException();

        public void Dispose()
        {
        }
    }
}

namespace QuabeNix.Product.Runner
{
}
