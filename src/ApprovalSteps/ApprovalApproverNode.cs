/*
 * A WorkflowCore step that runs after the initiator step. It finds the initiator's step record by
 * workflow id to learn the approval record, then asks the approval flow service for approvers. In
 * one transaction it writes an APPROVER step record and one READY detail row per approver. The
 * record id and approval method are copied into the shared ApprovalContext, so later steps can
 * read them.
 */
using BelraNo.Bpm.Data.Entitys;
using BelraNo.Bpm.Data.Enums;
using BelraNo.Bpm.Services;
using BelraNo.Database;
using BelraNo.Logging;
using SqlSugar;
using WorkflowCore.Interface;
using WorkflowCore.Models;

namespace BelraNo.Bpm.ApprovalSteps;

/// <summary>
/// 审批人环节：选出审批人，写入审批明细（在发起人环节之后执行）
/// </summary>
public class ApprovalApproverNode<T> : StepBodyAsync where T : class, IDataEntity, new()
{
    public override async Task<ExecutionResult> RunAsync(IStepExecutionContext context)
    {
        var dbClient = SysaLio.GetRequiredService<SqlSugarScope>();
        // If no INITIATOR row has been written for this workflow instance, the next line fails, so
        // the initiator step must have run and stored its record first.
        var initiatorStepExecRecord = await dbClient.Queryable<ApprovalStepExecRecordEntity>()
            .Where(item => item.Type == ApprovalStepEnum.INITIATOR && item.WorkflowId == context.Workflow.Id)
            .FirstAsync();
        this.ApprovalContext.ApprovalRecordId = initiatorStepExecRecord.ApprovalRecordId;
        this.ApprovalContext.ApprovalMethod = this.ApprovalMethod;

        // Approvers are chosen before the transaction opens, so a failure here leaves nothing to
        // roll back.
        var approvers = await SysaLio.GetRequiredService<IApprovalFlowService>().GetProcesserList(
            dbClient, this.ApprovalContext.InitiatorId, this.ProcesserType, this.ProcesserList, this.DefaultProcesserList);

        // The transaction is begun on the tenant of the scope, so the step record and the detail
        // rows commit or roll back together.
        await dbClient.AsTenant().BeginTranAsync();
        try
        {
            // The returned id links each detail row below to this step record. Example: with
            // SEQUENCE and approvers [2, 3], approver 2 gets IsWaitQueue false and approver 3 gets
            // true. With any other method, both get false.
            var execRecordId = await dbClient.Insertable(new ApprovalStepExecRecordEntity()
            {
                ApprovalRecordId = initiatorStepExecRecord.ApprovalRecordId,
                WorkflowMark = context.Workflow.WorkflowDefinitionId,
                WorkflowId = context.Workflow.Id,
                Type = ApprovalStepEnum.APPROVER,
                Desc = "审批人"
            }).AutoExecuteReturnRecIdAsync();

            // 依次审批时，除第一位外都在队列中等待
            await dbClient.Insertable(approvers.Select((approverId, index) => new ApprovalDetailRecordEntity()
            {
                ApprovalRecordId = initiatorStepExecRecord.ApprovalRecordId,
                ApprovalStepExecRecordId = execRecordId,
                ApproverId = approverId,
                Status = ApprovalStatusEnum.READY,
                IsWaitQueue = this.ApprovalMethod == ApprovalMethodEnum.SEQUENCE && index > 0
            }).ToList()).AutoExecuteReturnRecIdAsync();

            await dbClient.AsTenant().CommitTranAsync();
            // Next lets the workflow move on at once, so this step does not wait for any decision.
            return ExecutionResult.Next();
        }
        catch (Exception e)
        {
            await dbClient.AsTenant().RollbackTranAsync();
            Log.Error($"审批人环节异常！{e.Message} {context.Workflow.WorkflowDefinitionId} {context.Workflow.Id}", e);
            // The error is rethrown after rollback and logging, so it still reaches WorkflowCore.
            throw;
        }
    }

    //流程上下文数据
    public ApprovalContext<T> ApprovalContext { get; set; } = default!;

    //处理人类型：MEMBER、ROLE、SENDER
    public string ProcesserType { get; set; } = "MEMBER";

    //处理人（成员或角色ID）
    public List<long> ProcesserList { get; set; } = new();

    //没有处理人时的默认成员
    public List<long> DefaultProcesserList { get; set; } = new();

    //审批方式
    public ApprovalMethodEnum ApprovalMethod { get; set; } = ApprovalMethodEnum.SEQUENCE;
}
