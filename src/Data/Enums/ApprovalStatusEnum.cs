using System.ComponentModel.DataAnnotations;

namespace BelraNo.Bpm.Data.Enums
{
    // 审批状态
    public enum ApprovalStatusEnum
    {
        // 准备审批
        [Display(Name = "准备审批")]
        READY = 0,

        // 通过
        [Display(Name = "通过审批")]
        PASS,
        
        // 驳回
        [Display(Name = "驳回审批")]
        REJECT,

        // 发起人撤销审批
        [Display(Name = "发起人撤销审批")]
        CANCEL
    }
}
