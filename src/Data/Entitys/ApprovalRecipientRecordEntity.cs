/*
 * Maps one copy recipient in bpm_approval_recipient_record. Each row is linked to the approval
 * record and the step record that added it, with a local-time creation stamp.
 */
using SqlSugar;

namespace BelraNo.Bpm.Data.Entitys;

/// <summary>
/// 审批抄送记录
/// </summary>
[SugarTable("bpm_approval_recipient_record")]
public class ApprovalRecipientRecordEntity
{
    [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
    public long Id { get; set; }
    public long ApprovalRecordId { get; set; }
    public long ApprovalStepExecRecordId { get; set; }
    public long RecipientId { get; set; }
    public DateTime CreatedTime { get; set; } = DateTime.Now;
}
