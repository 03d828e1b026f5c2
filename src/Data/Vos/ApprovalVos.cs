/*
 * Request shapes for approval calls: a paged record query that defaults to page 1 with 20 rows, a
 * decision on one approval record with its reason, and a flow start that names the flow and
 * carries typed form data.
 */
using BelraNo.Bpm.Data.Enums;

namespace BelraNo.Bpm.Data.Vos;

/// <summary>
/// 审批记录查询
/// </summary>
public class QueryApprovalRecordVo
{
    // 按提交日期筛选，如 2026-12-11
    public string? startDateTime { get; set; }
    public int PageIndex { get; set; } = 1;
    public int PageSize { get; set; } = 20;
}

/// <summary>
/// 提交审批结果
/// </summary>
public class SubmitApprovalVo
{
    // 审批记录ID
    public long ApprovalId { get; set; }
    public ApprovalStatusEnum Result { get; set; }
    public string Reason { get; set; } = string.Empty;
}

/// <summary>
/// 发起审批流程
/// </summary>
public class InitiateApprovalVo<T>
{
    public string flowName { get; set; } = string.Empty;
    public T Data { get; set; } = default!;
}
