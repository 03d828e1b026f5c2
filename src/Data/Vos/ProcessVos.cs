/*
 * Request shapes for process calls: looking up processor data by a type key with optional ids,
 * creating a process, starting an application with untyped form data, and deciding on one node
 * execution with a status and reason.
 */
using BelraNo.Bpm.Data.Enums;

namespace BelraNo.Bpm.Data.Vos;

/// <summary>
/// 查询处理人数据
/// </summary>
public class ProcessorDataVo
{
    public string Type { get; set; } = string.Empty;
    public List<long>? RecIds { get; set; }
}

/// <summary>
/// 创建流程
/// </summary>
public class CreateProcessVo
{
    public string? Name { get; set; }
    public string? Desc { get; set; }
    public long? GroupId { get; set; }
    public bool AllowRepeatedLaunch { get; set; }
    public string? IconName { get; set; }
    public string? Memo { get; set; }
    /// <summary>
    /// ProcessEntity has no DataFormName column; ProcessApprovalRecordEntity does.
    /// </summary>
    public string? DataFormName { get; set; }
}

/// <summary>
/// 发起流程申请
/// </summary>
public class StartApprovalVo
{
    public long ProcessId { get; set; }

    // 表单数据，保存为流程的数据表单
    public object? Data { get; set; }
}

/// <summary>
/// 流程节点审批
/// </summary>
public class ApprovalVo
{
    // 节点执行记录ID
    public long NodeExecId { get; set; }
    public ApprovalStatusEnum status { get; set; }
    public string Reason { get; set; } = string.Empty;
}
