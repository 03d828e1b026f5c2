/*
 * Holds the name and optional description of a flow that was started.
 */
namespace BelraNo.Bpm.Data.Dtos;

/// <summary>
/// 已发起的审批流程
/// </summary>
public class InitiatorDto
{
    public string ApprovalFlowName { get; set; } = string.Empty;
    public string? ApprovalFlowDesc { get; set; }
}
