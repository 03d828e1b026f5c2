/*
 * Node kinds: the first five take implicit values 0 to 4, while NOTIFICATION is fixed at 6 and END
 * at 7, so no member has value 5.
 */
using System.ComponentModel.DataAnnotations;

namespace BelraNo.Bpm.Data.Enums;

public enum ProcessNodeTypeEnum
{
    [Display(Name = "发起人")]
    SENDER,

    [Display(Name = "审批人")]
    APPROVER,

    [Display(Name = "抄送人")]
    RECIPIENT,

    [Display(Name = "条件组")]
    CONDITION_GROUP,

    [Display(Name = "条件")]
    CONDITION,

    [Display(Name = "通知")]
    NOTIFICATION = 6,

    [Display(Name = "结束节点")]
    END = 7
}
