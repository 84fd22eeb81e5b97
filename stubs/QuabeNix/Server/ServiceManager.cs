// Replacement of the maker's QuabeNix framework: stand-in for the Windows service control
// manager, which does not exist here.
using System;

namespace QuabeNix.Server
{
    public static class ServiceManager
    {
        public static bool IsRunning(string serviceName) => false;

        public static void Stop(string serviceName, TimeSpan timeout)
        {
        }
    }
}
