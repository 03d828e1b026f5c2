/*
 * Provides lookup data for the process-node dataview API. Types returns the node type enum as a
 * list keyed by its int values. Handlers finds node handler classes by reflection over this
 * controller's assembly and the entry assembly. It describes each class by its full name, a
 * description and a group taken from its Display attribute.
 */
using System.Reflection;
using BelraNo.Bpm.Data.Enums;
using BelraNo.Bpm.Processors;
using Microsoft.AspNetCore.Mvc;
using BelraNo.Dataview;
using BelraNo.Bpm.Data.Dataviews;
using BelraNo.Ms;
using System.ComponentModel.DataAnnotations;
using BelraNo.Extensions;

namespace BelraNo.Bpm.Controllers;

/// <summary>
/// 工作任务流程节点控制器
/// </summary>
[NotAllowAccessAction("TurnPageList", "Export", "SortMove", "SortMoveTarget")]
[MsAuthorize]
public class ProcessNodeController : DataviewApiController<ProcessNodeDv>
{
    /// <summary>
    /// 获取节点类型列表
    /// </summary>
    [HttpGet("types")]
    public object Types()
    {
        return typeof(ProcessNodeTypeEnum).GetEnumItemList<int>();
    }

    /// <summary>
    /// 获取节点处理器
    /// </summary>
    [HttpGet("handlers")]
    public object Handlers()
    {
        // A null entry assembly adds no types because of the `?? []` fallback; the filter keeps
        // every non-interface type assignable to IWorkNodeHandler.
        var types = new List<Assembly>{ 
                this.GetType().Assembly,
                Assembly.GetEntryAssembly()
            }
            .SelectMany(item => item?.GetTypes() ?? [])
            .Where(item =>
                typeof(IWorkNodeHandler).IsAssignableFrom(item)
                && !item.IsInterface
            );
        return types.Select(item =>
        {
            // Without a Display attribute or description, Desc falls back to the short type name
            // and Category is null.
            var display = item.GetTypeAttribute<DisplayAttribute>(false);
            return new
            {
                Name = item.FullName,
                Desc = display?.Description ?? item.Name,
                Category = display?.GroupName
            };
        }).ToList();
    }
}
