/*
 * Asks the current database manager to clean up, with 15 minutes passed for both base-constructor
 * spans. Any exception from the cleanup is logged as a warning, so a failed cleanup never escapes
 * Execute.
 */
using QuabeNix.Data;
using QuabeNix.Diagnostics;
using QuabeNix.Service;
using System;

namespace QuabeNix.ZALVOTOInventory
{
    class DatabaseCleanupThread : ServiceThread
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="DatabaseCleanupThread"/> class.
        /// </summary>
        public DatabaseCleanupThread()
            : base(TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(15))
        {
        }

        #endregion

        #region Overrides of ServiceThread

        protected override void Execute()
        {
            try
            {
                DatabaseManager.Current.Cleanup();
            }
            catch (Exception e)
            {
                Log.Current.Warning(e);
            }
        }

        #endregion
    }
}
