using System.Collections.Generic;
using System.Linq;
using QuabeNix.Extensions;
using QuabeNix.ZALVOTOInventory.Collections;

namespace QuabeNix.ZALVOTOInventory
{
    /// <summary>
    /// Keeps collection membership current when a variable that a collection filter uses changes.
    /// Nothing announces a change, so each cycle compares the Variables table with the last one read.
    /// </summary>
    internal sealed class VariableChangeUpdateCollectionMembership : CollectionUpdateMembership
    {
        private Dictionary<string, string> _variables;

        private VariableChangeUpdateCollectionMembership()
        {
        }

        protected override void Execute()
        {
            Dictionary<string, string> variables;
            using (var connection = DatabaseManager.Current.Connect())
            {
                variables = connection.Query("select Name, Value from Variables").ToDictionary(row => row["Name"].AsString(), row => row["Value"].AsString());
                if (_variables != null)
                {
                    var changed = variables.Keys.Union(_variables.Keys).Where(name => variables.GetValue(name) != _variables.GetValue(name));
                    foreach (var name in changed)
                    {
                        foreach (var id in connection.QueryIds<CollectionId>("select CollectionId from Collections where instr(FilterValue, @0) > 0", "$(" + name + ")"))
                        {
                            CollectionDataManager.Current.QueueRefresh(id);
                        }
                    }
                }
            }
            _variables = variables;
            base.Execute();
        }
    }
}
