/*
 * Maps bpm_approval_record, one row per approval run. It holds the flow name, the WorkflowCore
 * instance id, the optional business record id, the initiator, and the overall status and reason.
 */
using BelraNo.Bpm.Data.Enums;
using SqlSugar;

namespace BelraNo.Bpm.Data.Entitys;

/// <summary>
/// 审批记录
/// </summary>
[SugarTable("bpm_approval_record")]
public class ApprovalRecordEntity
{
    [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
    public long Id { get; set; }

    // 审批流程名称
    public string WorkflowMark { get; set; } = string.Empty;
    public string WorkflowId { get; set; } = string.Empty;

    // 业务数据ID
    public long? RecId { get; set; }
    public long InitiatorId { get; set; }
    public ApprovalStatusEnum Status { get; set; }
    public string? Reason { get; set; }
    public DateTime CreatedTime { get; set; } = DateTime.Now;
}
