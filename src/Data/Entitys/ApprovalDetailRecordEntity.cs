/*
 * Maps one approver's row in bpm_approval_detail_record. Each row is tied to an approval record
 * and to the approver step record that created it; the approver step inserts rows as READY.
 */
using BelraNo.Bpm.Data.Enums;
using SqlSugar;

namespace BelraNo.Bpm.Data.Entitys;

/// <summary>
/// 审批人的审批明细
/// </summary>
[SugarTable("bpm_approval_detail_record")]
public class ApprovalDetailRecordEntity
{
    [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
    public long Id { get; set; }
    public long ApprovalRecordId { get; set; }
    public long ApprovalStepExecRecordId { get; set; }
    public long ApproverId { get; set; }
    public ApprovalStatusEnum Status { get; set; }
    public string? Reason { get; set; }

    // 依次审批时，排队等待前面的审批人
    public bool IsWaitQueue { get; set; }
    /// <summary>
    /// Filled with local time when the object is constructed, unless overwritten.
    /// </summary>
    public DateTime CreatedTime { get; set; } = DateTime.Now;
}
