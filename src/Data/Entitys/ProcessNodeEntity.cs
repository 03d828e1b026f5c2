/*
 * Maps bpm_process_node. Nodes of one process link to each other through PrevNodeId, nodes inside
 * a condition group point to the group through ParentNodeId, and Type selects the node kind.
 */
using BelraNo.Bpm.Data.Bos;
using BelraNo.Database;
using BelraNo.Bpm.Data.Enums;
using SqlSugar;

namespace BelraNo.Bpm.Data.Entitys;

/// <summary>
/// 流程节点（按 PrevNodeId 相连，条件组中的节点以条件组为 ParentNodeId）
/// </summary>
[SugarTable("bpm_process_node")]
public class ProcessNodeEntity : IDataEntity
{
    [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
    public long Id { get; set; }
    public long ProcessId { get; set; }
    public long? PrevNodeId { get; set; }
    public long? ParentNodeId { get; set; }
    public string? Desc { get; set; }
    public ProcessNodeTypeEnum Type { get; set; }

    /// <summary>
    /// IsJson makes SqlSugar store the whole options object as JSON in one column and read it back.
    /// </summary>
    [SugarColumn(IsJson = true)]
    public ProcessNodeOptionsBo? Options { get; set; }
    public int SortNo { get; set; }
}
