/*
 * Maps bpm_process_node_exec_record, recording that a node ran within one process application,
 * with its execution status and a description.
 */
using BelraNo.Bpm.Data.Enums;
using SqlSugar;

namespace BelraNo.Bpm.Data.Entitys;

/// <summary>
/// 流程节点执行记录
/// </summary>
[SugarTable("bpm_process_node_exec_record")]
public class ProcessNodeExecRecordEntity
{
    [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
    public long Id { get; set; }
    public long ProcessNodeId { get; set; }
    public long ProcessApprovalRecordId { get; set; }
    public ProcessNodeExecStatusEnum Status { get; set; }
    public string? Desc { get; set; }
}
