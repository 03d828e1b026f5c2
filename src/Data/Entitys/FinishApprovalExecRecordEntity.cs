/*
 * Read shape for the handled-items view; unlike the table entities here, it has no SugarTable
 * mapping.
 */
namespace BelraNo.Bpm.Data.Entitys;

/// <summary>
/// 我已处理的记录（视图：已审批的审批明细与抄送记录）
/// </summary>
public class FinishApprovalExecRecordEntity
{
    public long ApprovalRecordId { get; set; }

    // 审批人或抄送人
    public long HandlerId { get; set; }
    public DateTime CreatedTime { get; set; }
}
