using System.ComponentModel.DataAnnotations;

namespace BelraNo.Bpm.Data.Enums;

/// <summary>
/// Members take implicit values 0 to 4 in declaration order, so reordering or inserting one shifts
/// their numbers.
/// </summary>
public enum TimeTypeEnum
{
    /// <summary>
    /// 秒
    /// </summary>
    [Display(Name = "秒")]
    SECOND,

    /// <summary>
    /// 分
    /// </summary>
    [Display(Name = "分")]
    MINUTE,

    /// <summary>
    /// 小时
    /// </summary>
    [Display(Name = "小时")]
    HOUR,

    /// <summary>
    /// 天
    /// </summary>
    [Display(Name = "天")]
    DAY,

    /// <summary>
    /// 周
    /// </summary>
    [Display(Name = "周")]
    WEEK,
}
