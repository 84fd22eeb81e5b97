namespace QuabeNix.ZALVOTOInventory.Data
{
    /// <summary>
    /// The inventory's name for the product database; the database itself is
    /// QuabeNix.DatabaseManager.Current.
    /// </summary>
    internal abstract class DatabaseManager : QuabeNix.DatabaseManager
    {
    }
}
