using System.ComponentModel.DataAnnotations;

namespace BelraNo.Bpm.Data.Enums
{
    // 审批步骤类型
    public enum ApprovalStepEnum
    {
        // 申请人节点
        [Display(Name = "发起人")]
        INITIATOR = 0,

        // 审批人节点
        [Display(Name = "审批人")]
        APPROVER,

        // 抄送人节点
        [Display(Name = "抄送人")]
        RECIPIENT,

        // 条件组
        [Display(Name = "条件组")]
        CONDITION_GROUP,

        // 条件
        [Display(Name = "条件")]
        CONDITION,

        // 通知节点
        [Display(Name = "通知")]
        NOTIFICATION = 6,

        // 结束节点
        [Display(Name = "结束节点")]
        END = 7
    }
}
