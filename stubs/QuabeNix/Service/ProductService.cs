// Replacement of the maker's QuabeNix framework: stand-in for the Windows service control
// manager, which does not exist here.
using QuabeNix.Server;

namespace QuabeNix.Service
{
    public static class ProductService
    {
        /// <summary>
        /// No service manager here, so the service never starts as a Windows service and the
        /// program falls back to the command line.
        /// </summary>
        public static bool Start(ProductServer server) => false;

        /// <summary>
        /// The framework's shared threads; the service names none, so none are registered.
        /// </summary>
        public static void RegisterCommonServiceThreads(IProgramInfo info)
        {
        }
    }
}
