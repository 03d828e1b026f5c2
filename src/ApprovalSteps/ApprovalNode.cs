/*
 * Records one approver's decision on an approval step and folds it into an outcome for the whole
 * step. RunAsync loads the APPROVER step record and its per-approver rows and checks that the
 * caller still has a READY row. Inside one transaction it then stores the decision and applies the
 * OR, AND or sequential rule. The outcome is written back to ApprovalContext as Result and Reason,
 * where READY means no final outcome yet. Any failure rolls back and is rethrown.
 */
using BelraNo.Bpm.Data.Entitys;
using BelraNo.Bpm.Data.Enums;
using BelraNo.Database;
using BelraNo.FriendlyException;
using BelraNo.Logging;
using BelraNo.Ms;
using SqlSugar;
using WorkflowCore.Interface;
using WorkflowCore.Models;

namespace BelraNo.Bpm.ApprovalSteps
{
    /// <summary>
    /// 审批结点
    /// </summary>
    public class ApprovalNode<T> : StepBodyAsync where T : class, IDataEntity, new()
    {
        /// <summary>
        /// 审批上下文
        /// </summary>
        public ApprovalContext<T> ApprovalContext { get; set; } = null;

        /// <summary>
        /// 定时任务执行的时候自动触发此异步方法
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public override async Task<ExecutionResult> RunAsync(IStepExecutionContext context)
        {
            var sqlSugarClient = SysaLio.GetRequiredService<SqlSugarScope>();
            var approvalExecRecord = await sqlSugarClient.Queryable<ApprovalStepExecRecordEntity>().FirstAsync(item => item.Type == ApprovalStepEnum.APPROVER && item.ApprovalRecordId == ApprovalContext.ApprovalRecordId);
            var approvalRecordDetailRecords = await sqlSugarClient.Queryable<ApprovalDetailRecordEntity>()
                .Where(it=>it.ApprovalStepExecRecordId == approvalExecRecord.Id)
                .ToListAsync();
            // Built from the rows as loaded, before the update below, so the caller's own READY
            // row is never counted. Count minus this list's Count is the number still pending, the
            // caller included.
            var decidedApprovalRecordDetailRecords = approvalRecordDetailRecords.Where(item => item.Status != ApprovalStatusEnum.READY).ToList();
            var approvalRecordDetailRecord = approvalRecordDetailRecords.FirstOrDefault(item=>item.ApproverId==ApprovalContext.ApproverId&&item.Status==ApprovalStatusEnum.READY);
            // Covers an approver with no row on this step or one who has already decided; the
            // transaction is not open yet, so nothing needs rolling back.
            if (approvalRecordDetailRecord == null) throw Oops.Bah("无效的审批行为！");
            await sqlSugarClient.AsTenant().BeginTranAsync();
            try
            {
                await sqlSugarClient.Updateable<ApprovalDetailRecordEntity>()
                    .SetColumns(it=> it.Status == ApprovalContext.Result)
                    .SetColumns(it=> it.Reason == ApprovalContext.Reason)
                    .SetColumns(it=> it.IsWaitQueue == false)
                    .Where(it=>it.Id == approvalRecordDetailRecord.Id)
                    .ExecuteCommandAsync();
                switch (ApprovalContext.ApprovalMethod)
                {
                    case ApprovalMethodEnum.OR:
                        // A reject stands only when the caller is the last one pending. With 3
                        // approvers and none decided, 3 - 0 = 3 > 1, so the step stays READY. A
                        // pass leaves Result unchanged and decides at once.
                        if (ApprovalContext.Result == ApprovalStatusEnum.REJECT && approvalRecordDetailRecords.Count - decidedApprovalRecordDetailRecords.Count > 1)
                        {
                            ApprovalContext.Result = ApprovalStatusEnum.READY;
                        }
                        break;
                    case ApprovalMethodEnum.AND:
                        if (ApprovalContext.Result==ApprovalStatusEnum.REJECT)
                        {
                            ApprovalContext.Result = ApprovalStatusEnum.REJECT;
                            // Any single reject fails the step; the reason is the latest earlier
                            // reject that has text, or else the caller's own.
                            ApprovalContext.Reason = decidedApprovalRecordDetailRecords.LastOrDefault(item=>item.Status== ApprovalStatusEnum.REJECT&&!string.IsNullOrEmpty(item.Reason))?.Reason ?? ApprovalContext.Reason;
                        }
                        else if(ApprovalContext.Result==ApprovalStatusEnum.PASS&&(approvalRecordDetailRecords.Count- decidedApprovalRecordDetailRecords.Count)==1&& decidedApprovalRecordDetailRecords.All(item => item.Status != ApprovalStatusEnum.REJECT))
                        {
                            // Reached when the caller is the only pending approver and no earlier
                            // row rejected. For example, 4 rows with 3 decided gives 4 - 3 = 1.
                            ApprovalContext.Result = ApprovalStatusEnum.PASS;
                            ApprovalContext.Reason = decidedApprovalRecordDetailRecords.LastOrDefault(item => item.Status == ApprovalStatusEnum.PASS && !string.IsNullOrEmpty(item.Reason))?.Reason;
                        }
                        else
                        {
                            // A pass that leaves others pending keeps the step waiting.
                            ApprovalContext.Result = ApprovalStatusEnum.READY;
                        }
                        break;
                    case ApprovalMethodEnum.SEQUENCE:
                    default:
                        // Rows still held in the queue as loaded; an empty list means no later
                        // approver remains.
                        var waitQueueApprovalDetailRecords = approvalRecordDetailRecords.Where(item => item.IsWaitQueue).ToList();
                        if (ApprovalContext.Result==ApprovalStatusEnum.REJECT)
                        {
                            ApprovalContext.Result = ApprovalStatusEnum.REJECT;
                            ApprovalContext.Reason = decidedApprovalRecordDetailRecords.LastOrDefault(item => item.Status == ApprovalStatusEnum.REJECT && !string.IsNullOrEmpty(item.Reason))?.Reason ?? ApprovalContext.Reason;
                        }
                        else if(waitQueueApprovalDetailRecords.Count==0&&ApprovalContext.Result==ApprovalStatusEnum.PASS&&decidedApprovalRecordDetailRecords.All(item => item.Status != ApprovalStatusEnum.REJECT))
                        {
                            ApprovalContext.Result = ApprovalStatusEnum.PASS;
                            ApprovalContext.Reason = decidedApprovalRecordDetailRecords.LastOrDefault(item => item.Status == ApprovalStatusEnum.PASS && !string.IsNullOrEmpty(item.Reason))?.Reason;
                        }
                        else
                        {
                            ApprovalContext.Result = ApprovalStatusEnum.READY;
                            // The first queued row, in the order the query returned, is released
                            // so that its approver can act next.
                            if(waitQueueApprovalDetailRecords.Count>0)
                            {
                                await sqlSugarClient.Updateable<ApprovalDetailRecordEntity>()
                                    .SetColumns(it => it.IsWaitQueue == false)
                                    .Where(it => it.Id == waitQueueApprovalDetailRecords[0].Id)
                                    .ExecuteCommandAsync();
                            }
                        }
                        break;
                }
                // Committing after all writes makes the decision and the queue release land
                // together. The step then always returns Next, with the outcome left in
                // ApprovalContext.
                await sqlSugarClient.AsTenant().CommitTranAsync();
                return ExecutionResult.Next();
            }
            catch (Exception ex)
            {
                await sqlSugarClient.AsTenant().RollbackTranAsync();
                // Logs the workflow definition and instance ids, then rethrows the original
                // exception.
                Log.Error($"审批异常！{ex.Message} {context.Workflow.WorkflowDefinitionId} {context.Workflow.Id}",ex);
                throw;
            }
        }
    }
}
