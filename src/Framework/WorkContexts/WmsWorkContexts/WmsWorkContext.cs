/*
 * Adds warehouse info to the tenant work context. Unlike SetTenant, SetWarehouseInfo replaces the
 * reference.
 */
using Allevik.Framework.WorkContexts.TenantWorkContexts;

namespace Allevik.Framework.WorkContexts.WmsWorkContexts
{
    public class WmsWorkContext : DefaultWorkContext, IWmsWorkContext, IWmsWorkContextSetter
    {
        public IWmsWorkContextWarehouseInfo WarehouseInfo { get; set; }

        public WmsWorkContext()
        {
            WarehouseInfo = new WmsWorkContextWarehouseInfo();
        }

        public void SetWarehouseInfo(IWmsWorkContextWarehouseInfo warehouseInfo)
        {
            // The caller's object becomes shared, and later changes to it show through this
            // context.
            WarehouseInfo = warehouseInfo;
        }
    }
}
