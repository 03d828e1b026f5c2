/*
 * Read shape for the pending view; like the handled view, it has no SugarTable mapping.
 */
namespace BelraNo.Bpm.Data.Entitys;

/// <summary>
/// 待我审批的记录（视图：仍待审批且未排队的审批明细）
/// </summary>
public class WaitApprovalExecRecordEntity
{
    public long ApprovalRecordId { get; set; }

    // 审批人或抄送人
    public long HandlerId { get; set; }
    public DateTime CreatedTime { get; set; }
}
