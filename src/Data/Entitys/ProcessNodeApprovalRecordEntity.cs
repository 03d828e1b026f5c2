/*
 * Maps one approver's status and reason for one node execution record in
 * bpm_process_node_approval_record.
 */
using BelraNo.Bpm.Data.Enums;
using SqlSugar;

namespace BelraNo.Bpm.Data.Entitys;

/// <summary>
/// 流程节点的审批人记录
/// </summary>
[SugarTable("bpm_process_node_approval_record")]
public class ProcessNodeApprovalRecordEntity
{
    [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
    public long Id { get; set; }
    public long ProcessNodeExecRecordId { get; set; }

    // 审批人ID
    public long ApprovalId { get; set; }
    public ApprovalStatusEnum Status { get; set; }
    public string? Reason { get; set; }
}
