/*
 * Maps bpm_process, a process definition with name, description, group, icon and memo.
 * Implementing IDataEntity lets it meet the constraint that ApprovalContext<T> places on business
 * data.
 */
using BelraNo.Database;
using SqlSugar;

namespace BelraNo.Bpm.Data.Entitys;

/// <summary>
/// 流程
/// </summary>
[SugarTable("bpm_process")]
public class ProcessEntity : IDataEntity
{
    [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
    public long Id { get; set; }
    public string? Name { get; set; }
    public string? Desc { get; set; }
    public long? GroupId { get; set; }

    // 是否允许重复发起
    public bool AllowRepeatedLaunch { get; set; }
    public string? IconName { get; set; }
    public string? Memo { get; set; }

    // 发起人节点
    public long StartNodeId { get; set; }
}
