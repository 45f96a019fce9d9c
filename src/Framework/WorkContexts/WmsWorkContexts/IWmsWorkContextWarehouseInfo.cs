/*
 * Holds a single settable string, WhId, for the work context.
 */
namespace Allevik.Framework.WorkContexts.WmsWorkContexts;

public interface IWmsWorkContextWarehouseInfo
{
    string WhId { get; set; }
}
