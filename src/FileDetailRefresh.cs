/*
 * Runs the shared file detail refresh thread, adding no setup of its own.
 */
using QuabeNix.FileDetail;

namespace QuabeNix.ZALVOTOInventory
{
    internal class FileDetailRefresh : FileDetailRefreshThreadBase
    {
        #region Overrides

        protected override void PostInitialize()
        {
        }

        #endregion
    }
}
