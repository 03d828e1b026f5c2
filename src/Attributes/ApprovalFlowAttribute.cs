/*
 * Class-level attribute holding an approval flow's display metadata. ApprovalController matches
 * Name against a record's stored WorkflowMark and shows Desc, IconName and IconColor.
 */
using WorkflowCore.Interface;
using WorkflowCore.Models.LifeCycleEvents;

namespace BelraNo.Bpm.Attributes;

/// <summary>
/// 审批流程特性
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public class ApprovalFlowAttribute : Attribute
{
    public required string Name { get; set; }
    public required string Desc { get; set; }
    public string IconName { get; set; } = string.Empty;
    public string IconColor { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 0 when not set on the attribute.
    /// </summary>
    public int Version { get; set; } = 0;
}
