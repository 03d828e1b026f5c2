/*
 * Final approval step that closes out one workflow instance inside a single database transaction.
 * It saves the business data held in ApprovalContext and finds the initiator step record for this
 * workflow instance. It writes the context's result and reason onto the linked approval record,
 * then inserts an END step record. Any exception rolls everything back and is rethrown to the
 * workflow engine. ApprovalContext must be assigned before RunAsync runs, because it is read
 * without a null check.
 */
using BelraNo.Bpm.Data.Entitys;
using BelraNo.Bpm.Data.Enums;
using BelraNo.Database;
using SqlSugar;
using WorkflowCore.Interface;
using WorkflowCore.Models;
using System.Linq.Expressions;

namespace BelraNo.Bpm.ApprovalSteps;

/// <summary>
/// 审批完成环节
/// </summary>
/// <typeparam name="T"></typeparam>
public class ApprovalCompleteNode<T> : StepBodyAsync where T : class, IDataEntity, new()
{
    public override async Task<ExecutionResult> RunAsync(IStepExecutionContext context)
    {
        var dbClient = SysaLio.GetRequiredService<SqlSugarScope>();
        // The save, the update and the insert all run in this one tenant transaction, so they
        // commit or roll back together.
        await dbClient.AsTenant().BeginTranAsync();

        try
        {
            //保存数据
            this.ApprovalContext.SaveBusinessData(
                SysaLio.GetRequiredService<IDataServiceProvider<T>>());

            // The INITIATOR record written by ApprovalInitiatorNode supplies ApprovalRecordId,
            // WorkflowId and WorkflowMark. These filter the update below, which only changes a
            // record whose status is still READY, so a record that already holds a result is left
            // unchanged.
            ApprovalStepExecRecordEntity initiatorStepExecRecord =
                await dbClient.Queryable<ApprovalStepExecRecordEntity>()
                    .Where(item =>
                        item.Type == ApprovalStepEnum.INITIATOR &&
                        item.WorkflowId == context.Workflow.Id)
                    .FirstAsync();

            //发起人的业务数据
            await dbClient.Updateable<ApprovalRecordEntity>()
                .SetColumns(it => it.Status == this.ApprovalContext.Result)
                .SetColumns(it => it.Reason == this.ApprovalContext.Reason)
                .Where(it => it.Id == initiatorStepExecRecord.ApprovalRecordId)
                .Where(it => it.WorkflowId == initiatorStepExecRecord.WorkflowId)
                .Where(it => it.WorkflowMark == initiatorStepExecRecord.WorkflowMark)
                .Where(it => it.Status == ApprovalStatusEnum.READY)
                .ExecuteCommandAsync();

            //记录打点信息
            //以便发现审批的错误
            await dbClient.Insertable(new ApprovalStepExecRecordEntity()
            {
                ApprovalRecordId = initiatorStepExecRecord.ApprovalRecordId,
                WorkflowMark = context.Workflow.WorkflowDefinitionId,
                WorkflowId = context.Workflow.Id,
                Type = ApprovalStepEnum.END,
                Desc = "结束"
            }).AutoExecuteReturnRecIdAsync<ApprovalStepExecRecordEntity>();

            // Commits only after the END record is inserted, so a failure in any earlier step
            // leaves no partial result.
            await dbClient.AsTenant().CommitTranAsync();

            return ExecutionResult.Next();
        }
        catch (Exception)
        {
            // Rolls back before rethrowing, so neither the business save nor the status change
            // persists when the step fails.
            await dbClient.AsTenant().RollbackTranAsync();
            throw;
        }
    }

    //流程上下文数据
    public ApprovalContext<T> ApprovalContext { get; set; } = default!;
}
