/*
 * Marks steps that a workflow instance reaches. The approver step finds the INITIATOR row by
 * WorkflowId to learn ApprovalRecordId, then writes an APPROVER row of its own.
 */
using BelraNo.Bpm.Data.Enums;
using SqlSugar;

namespace BelraNo.Bpm.Data.Entitys;

/// <summary>
/// 审批环节打点记录
/// </summary>
[SugarTable("bpm_approval_step_exec_record")]
public class ApprovalStepExecRecordEntity
{
    [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
    public long Id { get; set; }
    public long ApprovalRecordId { get; set; }
    public string WorkflowMark { get; set; } = string.Empty;
    public string WorkflowId { get; set; } = string.Empty;
    public ApprovalStepEnum Type { get; set; }
    public string? Desc { get; set; }
}
