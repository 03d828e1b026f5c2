using BelraNo.Bpm.Data.Enums;

namespace BelraNo.Bpm.ApprovalSteps
{
    // 附带审批人及审批信息的审批事件
    public class SubmitApproverEvent
    {
        // 事件名称（流程等待与提交审批共用）
        public const string EventName = nameof(SubmitApproverEvent);

        // 审批结果
        public ApprovalStatusEnum Result { set; get;} = ApprovalStatusEnum.READY;

        // 审批记录ID
        public long ApprovalRecordId { set; get;}

        // 审批人ID
        public long ApproverId { set; get;}

        // 驳回原因
        public string Reason { set; get;} = string.Empty;
    }
}
