/*
 * Records the carbon-copy recipients of one approval workflow instance as a workflow step. It
 * resolves recipient ids through RecipientHandler, which must be set along with ApprovalContext
 * before RunAsync runs. Then, inside one tenant transaction, it reads the initiator's step record
 * for this workflow and reuses this workflow's RECIPIENT step record or inserts a new one. It also
 * inserts one recipient row per id, linked to both records. A failure rolls back and rethrows;
 * otherwise the workflow moves on.
 */
using BelraNo.Bpm.Data.Entitys;
using BelraNo.Bpm.Data.Enums;
using BelraNo.Database;
using BelraNo.Logging;
using Newtonsoft.Json;
using SqlSugar;
using System.Reflection.Emit;
using WorkflowCore.Interface;
using WorkflowCore.Models;

namespace BelraNo.Bpm.ApprovalSteps
{
    // 抄送节点
    public class ApprovalRecipientNode<T> : StepBodyAsync where T : class, IDataEntity, new()
    {
        // 审批上下文
        public ApprovalContext<T> ApprovalContext { get; set; } = null!;

        // 获取接收人委托
        public Func<ApprovalContext<T>, Task<List<long>>> RecipientHandler { get; set; } = null!;

        public override async Task<ExecutionResult> RunAsync(IStepExecutionContext context)
        {
            var dbClient= SysaLio.GetRequiredService<SqlSugarScope>();
            // The handler runs before any transaction is opened, and an empty result skips all
            // database work.
            var recipientTargets = await this.RecipientHandler(this.ApprovalContext);

            // 抄送人为空直接跳过抄送步骤
            if (recipientTargets.Count > 0)
            {
                // The step record and the recipient rows are written in one transaction, so a
                // failure leaves neither of them behind.
                await dbClient.AsTenant().BeginTranAsync();
                try
                {
                    // 获取发起人记录
                    var initiatorStepExecRecord = await dbClient.Queryable<ApprovalStepExecRecordEntity>()
                        .Where(item => item.Type == ApprovalStepEnum.INITIATOR && item.WorkflowId == context.Workflow.Id).FirstAsync();

                    // 获取当前抄送节点是否已存在记录（节点掉线时重试多次的情况）
                    var stepId = await dbClient.Queryable<ApprovalStepExecRecordEntity>()
                        .Where(it => it.ApprovalRecordId == initiatorStepExecRecord.ApprovalRecordId)
                        .Where(it => it.WorkflowMark == context.Workflow.WorkflowDefinitionId)
                        .Where(it => it.WorkflowId == context.Workflow.Id)
                        .Where(it => it.Type == ApprovalStepEnum.RECIPIENT)
                        .Select(it => it.Id).FirstAsync();

                    // 节点存在记录则直接使用
                    var execRecordId = stepId > 0 ? stepId : await dbClient.Insertable(new ApprovalStepExecRecordEntity()
                    {
                        ApprovalRecordId = initiatorStepExecRecord.ApprovalRecordId,
                        WorkflowMark = context.Workflow.WorkflowDefinitionId,
                        WorkflowId = context.Workflow.Id,
                        Type = ApprovalStepEnum.RECIPIENT,
                        Desc = "抄送人"
                    }).AutoExecuteReturnRecIdAsync();


                    // 写入一个抄送人记录
                    await dbClient.Insertable(recipientTargets
                        .Select(recipientId => new ApprovalRecipientRecordEntity()
                        {
                            ApprovalRecordId = initiatorStepExecRecord.ApprovalRecordId,
                            ApprovalStepExecRecordId = execRecordId,
                            RecipientId = recipientId
                        })
                        .ToList()).AutoExecuteReturnRecIdAsync();

                    await dbClient.AsTenant().CommitTranAsync();
                }
                catch (Exception e)
                {
                    // Rolling back also removes a RECIPIENT step record inserted earlier in this
                    // same attempt.
                    await dbClient.AsTenant().RollbackTranAsync();
                    Log.Error($"审批抄送异常！{e.Message} {context.Workflow.WorkflowDefinitionId} {context.Workflow.Id}", e); 
                    // The exception is rethrown after logging, so a failed copy never reaches
                    // ExecutionResult.Next.
                    throw;
                }
            }         

            // This is reached both when there were no recipients and after a successful commit.
            return ExecutionResult.Next();
        }
    }
}
