using System.ComponentModel.DataAnnotations;

namespace BelraNo.Bpm.Data.Enums
{
    // 兜底处理行为
    public enum DefaultApprovalActionEnum
    {
        // 兜底自动通过
        [Display(Name = "自动通过")]
        AUTO_PASS = 0,

        // 兜底自动拒绝
        [Display(Name = "自动驳回")]
        AUTO_REJECT
    }
}
