/*
 * First approval step, run in one database transaction. It can save the business data, then
 * inserts the main approval record in READY status with the business record id and the initiator.
 * Next it inserts an INITIATOR step record that points at that approval record.
 * ApprovalCompleteNode later finds that step record by workflow id in order to set the final
 * status. On failure the transaction is rolled back, the error is logged with the definition and
 * instance ids, and the exception is rethrown.
 */
using BelraNo.Bpm.Data.Entitys;
using BelraNo.Bpm.Data.Enums;
using BelraNo.Database;
using BelraNo.Logging;
using SqlSugar;
using WorkflowCore.Interface;
using WorkflowCore.Models;
using System.Linq.Expressions;

namespace BelraNo.Bpm.ApprovalSteps;

public class ApprovalInitiatorNode<T> : StepBodyAsync 
    where T : class, IDataEntity, new()
{
    public async override Task<ExecutionResult> RunAsync(IStepExecutionContext context)
    {
        var dbClient = SysaLio.GetRequiredService<SqlSugarScope>();
        await dbClient.AsTenant().BeginTranAsync();
        try
        {
            //保存数据
            if (IsCreateBusinessData)
            {
                // Skipped when IsCreateBusinessData is false, and the BusinessDataId already in
                // the context is then stored unchanged on the main record.
                this.ApprovalContext.SaveBusinessData(SysaLio.GetRequiredService<IDataServiceProvider<T>>());
            }

            //主表
            var approvalRecordId = await dbClient.Insertable(new ApprovalRecordEntity()
            {
                WorkflowMark = context.Workflow.WorkflowDefinitionId,
                WorkflowId = context.Workflow.Id,
                RecId = this.ApprovalContext.BusinessDataId,
                InitiatorId = this.ApprovalContext.InitiatorId,
                Status = ApprovalStatusEnum.READY
            }).AutoExecuteReturnRecIdAsync<ApprovalRecordEntity>();

            //初始化打点记录
            await dbClient.Insertable(new ApprovalStepExecRecordEntity()
            {
                ApprovalRecordId = approvalRecordId,
                WorkflowMark = context.Workflow.WorkflowDefinitionId,
                WorkflowId = context.Workflow.Id,
                //打点
                //以便发现审批的错误
                Type = ApprovalStepEnum.INITIATOR,
                Desc = "发起审批",
            }).AutoExecuteReturnRecIdAsync<ApprovalStepExecRecordEntity>();

            // The id returned by the main-record insert ties the step record to it, and both rows
            // become visible together at this commit.
            await dbClient.AsTenant().CommitTranAsync();

            return ExecutionResult.Next();
        }
        catch (Exception e)
        {
            await dbClient.AsTenant().RollbackTranAsync();
            // The definition id and instance id are logged so a failed start can be traced to its
            // workflow.
            Log.Error($"发起审批异常！{e.Message} {context.Workflow.WorkflowDefinitionId} {context.Workflow.Id}", e);
            throw;
        }
    }

    //流程上下文数据
    public ApprovalContext<T> ApprovalContext { get; set; } = default!;

    //是否创建业务数据
    public bool IsCreateBusinessData { get; set; } = true;
}
