/*
 * Serves the process-definition endpoints on top of the generic dataview API for ProcessDv, with
 * the listed inherited actions blocked by the class attribute. The processor-type list and the
 * per-type processor that loads people both come from static members of BpmAppModuleStartup. The
 * data-form list is built by scanning loaded types for the workflow data-form attribute. Create
 * writes a process, a sender node and an end node in one database transaction, then sets the
 * process's start node, so a new process always begins as the two-node chain sender → end.
 */
using System.Reflection;
using BelraNo.Bpm.Attributes;
using BelraNo.Dataview;
using BelraNo.Extensions;

namespace BelraNo.Bpm.Controllers
{
    /// <summary>
    /// 工作任务流程控制器
    /// </summary>
    [Microsoft.AspNetCore.Mvc.NotAllowAccessAction(new string[] { "Query", "Export", "BatchSaveData", "BatchDeleteData", "Add", "AllList", "TurnPageList" })]
    [BelraNo.Ms.MsAuthorize]
    public class ProcessController : BelraNo.Dataview.DataviewApiController<BelraNo.Bpm.Data.Dataviews.ProcessDv>
    {
        // Shared by ProcessorDataList, which hands it to the chosen processor, and Create, which
        // runs its transaction on it.
        protected readonly SqlSugar.ISqlSugarClient DbClient;
        protected readonly BelraNo.Authorization.IAuthenticationServiceProvider AuthenticationServiceProvider;
        protected readonly BelraNo.Bpm.Services.IWorkFlowService WorkFlowService;
        public ProcessController(BelraNo.Authorization.IAuthenticationServiceProvider authenticationServiceProvider, SqlSugar.ISqlSugarClient sqlSugarClient, BelraNo.Bpm.Services.IWorkFlowService workFlowService)
        {
            this.AuthenticationServiceProvider = authenticationServiceProvider;
            this.DbClient = sqlSugarClient;
            this.WorkFlowService = workFlowService;
        }

        /// <summary>
        /// 获取支持的发起人类型
        /// </summary>
        [Microsoft.AspNetCore.Mvc.Route("processor/types")]
        [Microsoft.AspNetCore.Mvc.HttpGet]
        public virtual List<BelraNo.Bpm.Processors.ProcessorTypeItem> ProcessorTypes()
        {
            return BelraNo.Bpm.BpmAppModuleStartup.OperatorTypes;
        }

        /// <summary>
        /// 获取人员
        /// </summary>
        [Microsoft.AspNetCore.Mvc.HttpPost("processor/data")]
        public virtual async System.Threading.Tasks.Task<List<BelraNo.Bpm.Processors.ProcessorItem>?> ProcessorDataList(BelraNo.Bpm.Data.Vos.ProcessorDataVo data)
        {
            // A Type with no registered processor makes GetValueOrDefault return null, so the
            // request gets a null body instead of an error.
            var processor = BelraNo.Bpm.BpmAppModuleStartup.OperatorMap.GetValueOrDefault(
                data.Type
            );
            if (processor != null)
            {
                // RecIds is passed through as given and may be null; the processor decides what a
                // null or empty list returns.
                return await processor.GetProcessorDataList(this.DbClient,  data.RecIds);
            }
            return null;
        }

        /// <summary>
        /// 获取数据表单
        /// </summary>
        [Microsoft.AspNetCore.Mvc.Route("dataformList")]
        [Microsoft.AspNetCore.Mvc.HttpGet]
        public virtual List<Dictionary<string, string>> DataForms()
        {
            // Each entry's name is the form attribute's Name and its desc is the Dataview Title,
            // falling back to that Name when the type has no Dataview attribute.
            return SysaLio.EffectiveTypes
                .Where(t => t.HasAttribute<WorkFlowDataFormAttribute>(false))
                .Select(t =>
                {
                    // The Where filter has already required this attribute, which is why the later
                    // accesses use the null-forgiving operator.
                    var formAttr = t.GetCustomAttribute<WorkFlowDataFormAttribute>();
                    DataviewAttribute? dvAttr = t.GetCustomAttribute<DataviewAttribute>();
                    // For example, a type whose form Name is "Leave" and that has no Dataview
                    // attribute yields name "Leave" and desc "Leave".
                    return new Dictionary<string, string>{
                        { "name", formAttr!.Name },
                        {
                            "desc", dvAttr?.Title ?? formAttr!.Name
                        }
                    };
                }).ToList();
        }

        /// <summary>
        /// 创建流程信息
        /// </summary>
        [Microsoft.AspNetCore.Mvc.Route("add")]
        [Microsoft.AspNetCore.Mvc.HttpPost]
        public new async System.Threading.Tasks.Task<long> Create([Microsoft.AspNetCore.Mvc.FromBody] BelraNo.Bpm.Data.Vos.CreateProcessVo data)
        {
            // The four writes depend on one another's ids, so they share one transaction and a
            // failure part-way leaves no half-built process.
            try
            {
                await this.DbClient.Ado.BeginTranAsync();
                // The id returned here becomes processId, which both node rows and the final
                // update need.
                var processId = await this.DbClient.Insertable(new BelraNo.Bpm.Data.Entitys.ProcessEntity {
                    Desc = data.Desc,
                    Name = data.Name,
                    GroupId = data.GroupId,
                    AllowRepeatedLaunch = data.AllowRepeatedLaunch,
                    IconName = data.IconName,
                    Memo = data.Memo,
                }).AutoExecuteReturnRecIdAsync();
                // The sender node is the first node and carries the selected data form in its
                // options; its returned id is later stored as the start node.
                var nodeId = await this.DbClient.Insertable(new BelraNo.Bpm.Data.Entitys.ProcessNodeEntity
                {
                    ProcessId = processId,
                    Desc = "发起人",
                    Type = BelraNo.Bpm.Data.Enums.ProcessNodeTypeEnum.SENDER,
                    Options = new BelraNo.Bpm.Data.Bos.ProcessNodeOptionsBo
                    {
                        DataFormName = data.DataFormName
                    }
                }).AutoExecuteReturnRecIdAsync();
                // PrevNodeId links the end node back to the sender node; nothing reads this
                // insert's returned id.
                await this.DbClient.Insertable(new BelraNo.Bpm.Data.Entitys.ProcessNodeEntity
                {
                    ProcessId = processId,
                    PrevNodeId = nodeId,
                    Desc = "流程结束",
                    Type = BelraNo.Bpm.Data.Enums.ProcessNodeTypeEnum.END
                }).AutoExecuteReturnRecIdAsync();

                // The start node can only be set now, because the sender node needed processId
                // before it could be inserted.
                await this.DbClient.Updateable<BelraNo.Bpm.Data.Entitys.ProcessEntity>().SetColumns(it => it.StartNodeId == nodeId).Where(it => it.Id == processId).ExecuteCommandAsync();
                await this.DbClient.Ado.CommitTranAsync();
                return processId;
            }
            catch
            {
                // Rolls back all inserts, then rethrows so the caller still sees the original
                // exception.
                await this.DbClient.Ado.RollbackTranAsync();
                throw;
            }
        }
    }
}
