/*
 * Registrar that, when asked, registers the ZALVOTO Inventory server assembly with the given
 * application registrar and nothing else.
 */
using QuabeNix.License;
using QuabeNix.ZALVOTOInventory.Agent;
using QuabeNix.ZALVOTOInventory.Reports;
using QuabeNix.ZALVOTOInventory.SystemSettings;
using QuabeNix.Product;
using QuabeNix.Product.Runner;
using QuabeNix.Service;

namespace QuabeNix.ZALVOTOInventory
{
    public sealed class WelnoRexAssembly : IAssemblyRegistrar
    {
        public void Register(IApplicationRegistrar registrar)
        {
            registrar.RegisterAssembly<ZALVOTOInventoryServerAssembly>();
        }
    }
}
