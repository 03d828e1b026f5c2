/*
 * Carries the data of one approval run between workflow steps: the business form in Data, who
 * started the run, the record id and method filled in by the approver step, and a decision with
 * its reason. Result starts as READY.
 */
using BelraNo.Bpm.Data.Enums;
using BelraNo.Database;

namespace BelraNo.Bpm.ApprovalSteps;

/// <summary>
/// 审批流程上下文数据
/// </summary>
/// <typeparam name="T">业务数据（数据表单）</typeparam>
public class ApprovalContext<T> where T : class, IDataEntity, new()
{
    // 业务数据
    public T Data { get; set; } = new();

    // 业务数据ID
    public long? BusinessDataId { get; set; }

    // 发起人ID
    public long InitiatorId { get; set; }

    // 审批记录ID
    public long ApprovalRecordId { get; set; }

    // 当前审批人ID
    public long ApproverId { get; set; }

    // 审批方式
    public ApprovalMethodEnum ApprovalMethod { get; set; }

    // 审批结果
    public ApprovalStatusEnum Result { get; set; } = ApprovalStatusEnum.READY;

    // 审批意见（驳回原因）
    public string? Reason { get; set; }

    /// <summary>
    /// 保存业务数据，并记下其ID
    /// </summary>
    public void SaveBusinessData(IDataServiceProvider<T> provider)
    {
        // Each call replaces BusinessDataId with whatever id SaveData returns for the current
        // Data.
        BusinessDataId = provider.SaveData(Data);
    }
}
