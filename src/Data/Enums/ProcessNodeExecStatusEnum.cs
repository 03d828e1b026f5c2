/*
 * Node execution states with fixed values 0, 1 and 2, so the stored integers keep their meaning if
 * members are reordered.
 */
using System.ComponentModel.DataAnnotations;

namespace BelraNo.Bpm.Data.Enums;

public enum ProcessNodeExecStatusEnum
{
    [Display(Name = "处理中")]
    PROCESSING = 0,

    [Display(Name = "通过")]
    PASS = 1,

    [Display(Name = "驳回")]
    REJECT = 2
}
