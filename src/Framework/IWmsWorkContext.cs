/*
 * Extends the work context and its setter with warehouse info: one interface reads it and the
 * other sets it.
 */
using Allevik.Framework.WorkContexts.WmsWorkContexts;

namespace Allevik.Framework;

public interface IWmsWorkContext : IWorkContext
{
    IWmsWorkContextWarehouseInfo WarehouseInfo { get; }
}

public interface IWmsWorkContextSetter : IWorkContextSetter
{
    void SetWarehouseInfo(IWmsWorkContextWarehouseInfo warehouseInfo);
}
