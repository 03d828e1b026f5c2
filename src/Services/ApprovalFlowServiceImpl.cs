/*
 * Front door for approval flows. Initiate starts a WorkflowCore instance by flow name, with a new
 * ApprovalContext holding the initiator and form. SubmitApproval checks that the caller has a
 * READY detail row on the record, then publishes a decision event keyed by the record id.
 * GetProcesserList passes approver selection on to IWorkFlowService; the approver step calls it
 * while a flow runs.
 */
using BelraNo.Bpm.ApprovalSteps;
using BelraNo.Bpm.Data.Bos;
using BelraNo.Bpm.Data.Entitys;
using BelraNo.Bpm.Data.Enums;
using BelraNo.Database;
using BelraNo.DependencyInjection;
using BelraNo.FriendlyException;
using SqlSugar;
using WorkflowCore.Interface;

namespace BelraNo.Bpm.Services;

/// <summary>
/// 审批流服务（基于 WorkflowCore）
/// </summary>
public class ApprovalFlowServiceImpl : IApprovalFlowService, ISingleton
{
    protected readonly IWorkflowHost WorkflowHost;
    protected readonly IWorkFlowService WorkFlowService;

    public ApprovalFlowServiceImpl(IWorkflowHost workflowHost, IWorkFlowService workFlowService)
    {
        WorkflowHost = workflowHost;
        WorkFlowService = workFlowService;
    }

    // 发起审批：启动名为 flowName 的审批流程
    public async Task Initiate<T>(long initiatorId, string flowName, T formData) where T : class, IDataEntity, new()
    {
        // flowName must be the ApprovalFlowAttribute name used at registration. With no version
        // given, WorkflowCore starts the latest registered version.
        await WorkflowHost.StartWorkflow(flowName, new ApprovalContext<T> { InitiatorId = initiatorId, Data = formData });
    }

    // 提交审批：与审批结点同一规则，只有在该审批记录上仍待审批的审批人可提交；再以审批记录ID为键发布审批事件
    public async Task SubmitApproval(long approverId, long aprovalId, ApprovalStatusEnum result, string reason)
    {
        var sqlSugarClient = SysaLio.GetRequiredService<SqlSugarScope>();
        // Example: with detail rows (record 7, approver 2, READY) and (record 7, approver 3,
        // READY), approvers 2 and 3 pass for record 7, and approver 4 gets the error.
        if (!await sqlSugarClient.Queryable<ApprovalDetailRecordEntity>().AnyAsync(it => it.ApprovalRecordId == aprovalId && it.ApproverId == approverId && it.Status == ApprovalStatusEnum.READY)) throw Oops.Bah("无效的审批行为！");
        // WorkflowCore matches events on name and key, so only a workflow waiting with this record
        // id as its key receives the decision.
        await WorkflowHost.PublishEvent(SubmitApproverEvent.EventName, aprovalId.ToString(), new SubmitApproverEvent
        {
            ApprovalRecordId = aprovalId,
            ApproverId = approverId,
            Result = result,
            Reason = reason
        });
    }

    // 获得处理人列表
    public Task<List<long>> GetProcesserList(ISqlSugarClient db, long senderId, string type,
        List<long> processerList, List<long> defaultMemberList)
    {
        // Packs the arguments into ProcessNodeOptionsBo, the type ProcessNodeEntity stores as
        // Options, and lets IWorkFlowService make the choice.
        return WorkFlowService.GetProcesserList(db, senderId, new ProcessNodeOptionsBo
        {
            Type = type,
            ProcesserList = processerList,
            DefaultProcesserList = defaultMemberList
        });
    }
}
