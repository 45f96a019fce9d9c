/*
 * Carries the warehouse id, WhId, for a WMS work context.
 */
namespace Allevik.Framework.WorkContexts.WmsWorkContexts
{
    public class WmsWorkContextWarehouseInfo : IWmsWorkContextWarehouseInfo
    {
        public string WhId { get; set; }
    }
}
