using System.ComponentModel.DataAnnotations;

namespace BelraNo.Bpm.Data.Enums
{
    // 审批方式
    public enum ApprovalMethodEnum
    {
        // 依次审批
        [Display(Name = "依次审批（按照人员顺序依次审批）")]
        SEQUENCE = 0,

        // 会签(需要所有人都同意)
        [Display(Name = "会签（需要所有审批人都同意）")]
        AND,

        // 或签(其中一个人通过即可)
        [Display(Name = "其中一名审批人通过即可")]
        OR
    }
}
