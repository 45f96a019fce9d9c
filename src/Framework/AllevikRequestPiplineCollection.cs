/*
 * Stores request-pipeline extensions keyed by unique name, each holding an IApplicationBuilder
 * callback with its stage and order within that stage. The short Register overload passes a fresh
 * GUID name, the BeforeRouting stage and order 1 to the full overload.
 */
using Microsoft.AspNetCore.Builder;

namespace Allevik.Framework;

/// <summary>
/// 自定义两个请求管道处理扩展节点
/// </summary>
public class AllevikRequestPiplineCollection : Dictionary<string, AllevikRequestPiplineItem>
{
    /// <summary>
    /// 注册管道扩展
    /// </summary>
    /// <param name="action"></param>
    public void Register(Action<IApplicationBuilder> action)
    {
        // A new GUID name per call lets the same action be registered repeatedly without hitting
        // the duplicate-name exception.
        Register(Guid.NewGuid().ToString(), RequestPiplineStage.BeforeRouting, action, 1);
    }
    /// <summary>
    /// 注册管道扩展
    /// </summary>
    /// <param name="stage">执行阶段</param>
    /// <param name="name">唯一名称</param>
    /// <param name="action">action</param>
    /// <param name="stageOrder">阶段排序</param>
    /// <exception cref="Exception"></exception>
    public void Register(string name, RequestPiplineStage stage, Action<IApplicationBuilder> action, int stageOrder = 1)
    {
        // When the name already exists, TryAdd returns false and keeps the earlier item, so the
        // first registration wins.
        if (
            !TryAdd(name,
                new AllevikRequestPiplineItem
                {
                    Name = name,
                    Action = action,
                    Stage = stage,
                    StageOrder = stageOrder
                })
        )
        {
            throw new Exception("已经存在名称为" + name + "的配置项");
        }
    }
}
