/*
 * Every two hours, fetches the CollectionLibrary XML from the subscription server and applies it
 * to the library.
 */
using QuabeNix.ZALVOTOInventory.Library;
using QuabeNix.Service;
using QuabeNix.Subscription;
using System;

namespace QuabeNix.ZALVOTOInventory
{
    class UpdateCollectionLibraryThread : ServiceThread
    {
        public UpdateCollectionLibraryThread()
            : base(TimeSpan.FromHours(2))
        {
        }

        protected override void Execute()
        {
            try
            {
                var xml = SubscriptionServer.Current.GetXml("CollectionLibrary", "");
                LibraryServer.Current.Update("UpdateCollectionLibraryThread", xml);

                // If the library settings still report an update error, the console is flagged to
                // perform the update. Any exception from fetching or applying is discarded.
                if (LibrarySettings.Current.UpdateError.IsNotEmpty)
                {
                    LibrarySettings.Current.ConsolePerformUpdate = true;
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
