using QuabeNix.Protocol;
using QuabeNix.Service;
using System;

namespace QuabeNix.ZALVOTOInventory
{
    /// <summary>
    /// The thread update service user names.
    /// </summary>
    class UpdateServiceUserNames : ServiceThread
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateServiceUserNames"/> class.
        /// </summary>
        public UpdateServiceUserNames()
            : base(TimeSpan.FromDays(1))
        {
        }

        /// <summary>
        /// Runs daily. No exception is caught here, so any failure from UpdateUserNames leaves
        /// Execute.
        /// </summary>
        protected override void Execute()
        {
            ConsoleUser.UpdateUserNames();
        }
    }
}
