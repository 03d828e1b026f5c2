/*
 * Describes one approval record for display. It combines the flow name and description, the
 * WorkflowCore instance id, the business record id, the submit date, the status with its reason,
 * and the current handler. The business data is attached as an untyped receipt.
 */
using BelraNo.Bpm.Data.Enums;

namespace BelraNo.Bpm.Data.Dtos;

/// <summary>
/// 审批记录
/// </summary>
public class ApprovalRecordDto
{
    // 审批记录ID（提交审批时使用）
    public long ApprovalId { get; set; }
    public long InitiatorId { get; set; }
    public string ApprovalFlowName { get; set; } = string.Empty;
    public string? ApprovalFlowDesc { get; set; }
    public string WorkflowId { get; set; } = string.Empty;
    public long RecId { get; set; }
    public DateTime SubmitDate { get; set; }
    public ApprovalStatusEnum Status { get; set; }
    public string? Reason { get; set; }
    public long CurrentHandlerId { get; set; }

    // 回执单（业务数据）
    public object? ReceiptRecord { get; set; }
}
