namespace QuabeNix.ZALVOTOInventory.Diagnostics
{
    /// <summary>
    /// Event ids of the inventory's log entries.
    /// </summary>
    internal static class InventoryEventIds
    {
        internal static class NetworkDiscovery
        {
            public const int Queue = 3001;
            public const int AddComputer = 3002;
        }
    }
}
