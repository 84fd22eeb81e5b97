namespace QuabeNix.ZALVOTOInventory
{
    /// <summary>
    /// Keeps collection membership current when a variable that a collection filter uses changes.
    /// </summary>
    internal sealed class VariableChangeUpdateCollectionMembership : CollectionUpdateMembership
    {
        private VariableChangeUpdateCollectionMembership()
        {
        }
    }
}
