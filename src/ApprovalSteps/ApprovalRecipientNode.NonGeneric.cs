/*
 * Workflow step that records who receives a copy of an approval. It asks the supplied delegate for
 * recipient ids; when it returns any, it writes one recipient step record, linked to the
 * workflow's initiator record, plus one row per recipient, all in a single transaction. An empty
 * list writes nothing and moves on.
 */
using BelraNo.Bpm.Data.Entitys;
using BelraNo.Bpm.Data.Enums;
using BelraNo.Logging;
using SqlSugar;
using WorkflowCore.Interface;
using WorkflowCore.Models;

namespace BelraNo.Bpm.ApprovalSteps;

public class ApprovalRecipientNode : StepBodyAsync
{
    /// <summary>
    /// Must be set before the step runs, because RunAsync calls it without a null check.
    /// </summary>
    public Func<Task<List<long>>>? RecipientHandler { get; set; }=null;
    public override async Task<ExecutionResult> RunAsync(IStepExecutionContext context)
    {
        var dbClient = SysaLio.GetRequiredService<SqlSugarScope>();

        var recipientTargets = await RecipientHandler!();
        if (recipientTargets.Count > 0)
        {
	        // Opened at tenant level so the step record and its recipient rows commit or roll back
	        // together.
	        await dbClient.AsTenant().BeginTranAsync();
	        try
	        {
		        // Takes the ApprovalRecordId from the initiator's record so the recipients attach
		        // to the same approval.
		        var initiatorStepExecRecord = await dbClient
			        .Queryable<ApprovalStepExecRecordEntity>()
			        .Where(item => item.Type == ApprovalStepEnum.INITIATOR && item.WorkflowId == context.Workflow.Id)
			        .FirstAsync();
		        // The returned id links each recipient row below to this step record.
		        var execRecordId = await dbClient.Insertable(new ApprovalStepExecRecordEntity
		        {
			        ApprovalRecordId = initiatorStepExecRecord.ApprovalRecordId,
			        WorkflowMark = context.Workflow.WorkflowDefinitionId,
			        WorkflowId = context.Workflow.Id,
			        Type = ApprovalStepEnum.RECIPIENT,
			        Desc = "抄送人"
		        }).AutoExecuteReturnRecIdAsync();

		        await dbClient.Insertable(recipientTargets.Select(recipientId => new ApprovalRecipientRecordEntity
		        {
			        ApprovalRecordId = initiatorStepExecRecord.ApprovalRecordId,
			        ApprovalStepExecRecordId = execRecordId,
			        RecipientId = recipientId
		        }).ToList()).AutoExecuteReturnRecIdAsync();

		        await dbClient.AsTenant().CommitTranAsync();
		        return ExecutionResult.Next();
	        }
	        catch (Exception e)
	        {
		        // Rolls back, logs, then rethrows so the workflow engine sees the step fail.
		        await dbClient.AsTenant().RollbackTranAsync();
		        Log.Error($"审批抄送异常！{e.Message} {context.Workflow.WorkflowDefinitionId} {context.Workflow.Id}", e);
		        throw;
	        }
        }
        else
        {
	        return ExecutionResult.Next();
        }
    }
}
