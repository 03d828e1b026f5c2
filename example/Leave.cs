/*
 * Defines an example leave request from storage to approval outcome: the LeaveDv record, a
 * controller that inherits its actions, the LeaveApproval workflow and result handlers. Every
 * workflow step receives the same ApprovalContext<LeaveDv> as input. The loop waits for one
 * SubmitApproverEvent at a time, copies it onto that context and runs ApprovalNode until Result is
 * no longer READY. The recipient and completion steps follow the loop.
 */
using System.ComponentModel.DataAnnotations;
using BelraNo.Bpm.ApprovalSteps;
using BelraNo.Bpm.Attributes;
using BelraNo.Bpm.Controllers;
using BelraNo.Bpm.Data.Enums;
using BelraNo.Bpm.Processors;
using BelraNo.Database;
using BelraNo.Dataview;
using BelraNo.Ms;
using SqlSugar;
using WorkflowCore.Interface;
using WorkflowCore.Primitives;

namespace BelraNo.Bpm.Example;

/// <summary>
/// 请假单（示例数据表单）
/// </summary>
[Dataview(Title = "请假单")]
[WorkFlowDataForm(Name = "Leave")]
[SugarTable("example_leave")]
public class LeaveDv : IDataEntity
{
    [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
    public long Id { get; set; }
    /// <summary>
    /// A record without Days takes the OR branch in the approval method below, since comparisons
    /// with null are false.
    /// </summary>
    public int? Days { get; set; }
    public string? Reason { get; set; }

    // 审批结果
    public string? Status { get; set; }
}

/// <summary>
/// 请假单：数据视图及发起审批（leave/add、leave/all-list、leave/initiate-approval）
/// </summary>
[MsAuthorize]
public class LeaveController : ApprovalDataviewController<LeaveDv>
{
}

/// <summary>
/// 请假审批：成员 2、3 审批（三天以上依次审批，一天或签，否则会签），抄送成员 4
/// </summary>
[ApprovalFlow(Name = "LeaveApproval", Desc = "请假审批")]
public class LeaveApprovalFlow : IWorkflow<ApprovalContext<LeaveDv>>
{
    /// <summary>
    /// WorkflowCore finds a definition by Id and Version, so persisted instances need both kept as
    /// they are.
    /// </summary>
    public string Id => "LeaveApproval";

    public int Version => 0;

    public void Build(IWorkflowBuilder<ApprovalContext<LeaveDv>> builder)
    {
        // Days picks the approval method once, at the approver step: 4 gives SEQUENCE, 2 or 3 give
        // AND, and 1, 0 or null give OR. Each WaitFor takes only an event keyed by this context's
        // ApprovalRecordId as a string.
        builder
            .StartWith<ApprovalInitiatorNode<LeaveDv>>()
                .Input(step => step.ApprovalContext, data => data)
            .Then<ApprovalApproverNode<LeaveDv>>()
                .Input(step => step.ApprovalContext, data => data)
                .Input(step => step.ProcesserType, data => "MEMBER")
                .Input(step => step.ProcesserList, data => new List<long> { 2, 3 })
                .Input(step => step.ApprovalMethod, data => data.Data.Days > 3 ? ApprovalMethodEnum.SEQUENCE : data.Data.Days > 1 ? ApprovalMethodEnum.AND : ApprovalMethodEnum.OR)
            .While(data => data.Result == ApprovalStatusEnum.READY)
                .Do(loop => loop
                    .StartWith<WaitFor>()
                        .Input(step => step.EventName, data => SubmitApproverEvent.EventName)
                        .Input(step => step.EventKey, data => data.ApprovalRecordId.ToString())
                        .Input(step => step.EffectiveDate, data => DateTime.UtcNow)
                        .Output((step, data) =>
                        {
                            // This cast throws if an event under this name carries data of another
                            // type.
                            var submit = (SubmitApproverEvent)step.EventData;
                            // Written to the shared context so that ApprovalNode and the While
                            // condition read this submission.
                            data.ApproverId = submit.ApproverId;
                            data.Result = submit.Result;
                            data.Reason = submit.Reason;
                        })
                    .Then<ApprovalNode<LeaveDv>>()
                        .Input(step => step.ApprovalContext, data => data))
            .Then<ApprovalRecipientNode<LeaveDv>>()
                .Input(step => step.ApprovalContext, data => data)
                .Input((step, data) => step.RecipientHandler = context => Task.FromResult(new List<long> { 4 }))
            .Then<ApprovalCompleteNode<LeaveDv>>()
                .Input(step => step.ApprovalContext, data => data);
    }
}

/// <summary>
/// 流程结束时回写请假单的审批结果
/// </summary>
[Display(Description = "请假单审批结果", GroupName = "示例")]
public class LeaveResultHandler : IWorkNodeHandler
{
    public Task PassHandler(ISqlSugarClient dbClient, WorkNodeHandlerContext context)
    {
        // SqlSugar's SetColumns reads == as assignment, and a RecId that matches no row updates
        // nothing.
        return dbClient.Updateable<LeaveDv>().SetColumns(it => it.Status == "已批准").Where(it => it.Id == context.RecId).ExecuteCommandAsync();
    }

    public Task RejectHandler(ISqlSugarClient dbClient, WorkNodeHandlerContext context)
    {
        return dbClient.Updateable<LeaveDv>().SetColumns(it => it.Status == "已驳回").Where(it => it.Id == context.RecId).ExecuteCommandAsync();
    }
}
