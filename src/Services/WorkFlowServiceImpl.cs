/*
 * Runs database-stored approval processes from launch to final result. Request saves the launch
 * form data, records the approval instance and its start node in one transaction, and then hands
 * off to ProcessNextNode. Approval records one approver's decision on a waiting node. From the
 * node's approval method it decides whether the node is finished, and if so it marks the node and
 * calls ProcessNextNode. ProcessNextNode is async void and runs on a copied client. It inserts a
 * record for each reached node, then acts by node type: approver rows, branch choice, recipients,
 * notifications or the final result. It calls itself again for nodes that need no person, so the
 * flow runs on until an approver node, a stop or the end.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Text.Json;
using BelraNo;
using BelraNo.Bpm.Attributes;
using BelraNo.Bpm.Data.Bos;
using BelraNo.Bpm.Data.Entitys;
using BelraNo.Bpm.Data.Enums;
using BelraNo.Bpm.Processors;
using BelraNo.Database;
using BelraNo.DependencyInjection;
using BelraNo.Dataview;
using BelraNo.FriendlyException;
using BelraNo.Logging;
using SqlSugar;
using MsNotify = BelraNo.Ms.Notification.Notify;

namespace BelraNo.Bpm.Services;

/// <summary>
/// 工作流实现
/// </summary>
public class WorkFlowServiceImpl : IWorkFlowService, ISingleton, IPrivateDependency
{
    /// <summary>
    /// 数据库操作对象
    /// </summary>
    protected ISqlSugarClient DbClient { get; set; }
    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="dbClient"></param>
    public WorkFlowServiceImpl(SqlSugarScope dbClient)
    {
        // The scope is held as a plain ISqlSugarClient. Request and Approval run their
        // transactions on it, and ProcessNextNode works on a copy made from it.
        DbClient = dbClient;
    }

    #region ==============================内部静态函数==============================
    /// <summary>
    /// 递归保存数据，直到各层级的数据保存成功！
    /// </summary>
    /// <param name="dvType">数据类型</param>
    /// <param name="data">数据</param>
    /// <returns></returns>
    /// <exception cref="Exception"></exception>
    internal static long? CallDbDataServiceProviderSave(Type dvType, object data)
    {
        // Builds DbDataServiceProvider<dvType> at run time, so one call can save any form type
        // found by name.
        var type = typeof(DbDataServiceProvider<>).MakeGenericType(dvType);
        // Uses the parameterless constructor; no services are injected into the provider.
        var obj = Activator.CreateInstance(type);
        // Looks only for a public instance SaveData whose single parameter is exactly dvType; an
        // overload with another parameter type is not matched.
        var save_method = type.GetMethod("SaveData", BindingFlags.Public | BindingFlags.Instance, null, new Type[] { dvType }, null);
        if (save_method is not null)
        {
            try
            {
                // A JsonElement is turned back into a dvType object using the application's MVC
                // JSON options, so property naming matches what the API accepts.
                if (data is JsonElement jsonElement)
                {
                    data = JsonSerializer.Deserialize(jsonElement.ToString(), dvType, SysaLio.GetOptions<Microsoft.AspNetCore.Mvc.JsonOptions>().JsonSerializerOptions);
                }
                // SaveData's return value is taken as the saved record id; Request stores it as
                // the instance's RecId.
                return (long?)save_method.Invoke(obj, [data]);
            }
            catch (Exception ex)
            {
                // MethodInfo.Invoke wraps errors in TargetInvocationException; throwing the inner
                // exception lets callers catch the real type, such as AppFriendlyException in the
                // END step.
                if (ex.InnerException is not null)
                    throw ex.InnerException;
                throw;
            }
        }
        else throw new Exception("保存失败！【SaveData】反射递归调用的时候未找到保存方法！");
    }

    /// <summary>
    /// 递归保存数据，直到各层级的数据保存成功！
    /// </summary>
    /// <param name="dataFormName"></param>
    /// <param name="data"></param>
    /// <returns></returns>
    /// <exception cref="Exception"></exception>
    internal static long? CallDbDataServiceProviderSave(string dataFormName, object data)
    {
        // Finds the first effective type whose WorkFlowDataForm attribute name equals
        // dataFormName; types without the attribute give null and never match.
        var dvType = SysaLio.EffectiveTypes.FirstOrDefault(it => it.GetCustomAttribute<WorkFlowDataFormAttribute>()?.Name == dataFormName);
        if (dvType is not null)
        {
            // Data is converted here as well so that the typed overload receives a dvType instance
            // rather than raw JSON.
            if (data is JsonElement jsonElement)
            {
                data = JsonSerializer.Deserialize(jsonElement.ToString(), dvType, SysaLio.GetOptions<Microsoft.AspNetCore.Mvc.JsonOptions>().JsonSerializerOptions);
            }
            else if (data is Dictionary<string, object> dictData)
            {
                // A dictionary is sent through JSON to get a typed object; the END step builds one
                // with just "Id" and one field, so only those properties are set.
                data = JsonSerializer.Deserialize(JsonSerializer.Serialize(dictData), dvType, SysaLio.GetOptions<Microsoft.AspNetCore.Mvc.JsonOptions>().JsonSerializerOptions);
            }

            // The converted object goes to the Type overload, which does the reflective SaveData
            // call.
            return CallDbDataServiceProviderSave(dvType, data);
        }
        else throw new Exception("保存失败！未找到数据表！");
    }

    /// <summary>
    /// 检查流程执行状态，根据条件中的数据查询，检查是否有数据。
    /// 可以返回boole值。
    /// </summary>
    /// <param name="db">数据库事务</param>
    /// <param name="dataFormName">数据表单名称</param>
    /// <param name="condition">查询条件</param>
    /// <returns>是否有数据</returns>
    internal static bool HasDataListByDataForm(ISqlSugarClient db, string dataFormName, QueryConditionGroup condition)
    {
        // Same attribute lookup as the save path. When no type carries the name, the method
        // returns false, so a condition branch counts as not met.
        var dvType = SysaLio.EffectiveTypes.FirstOrDefault(it => it.GetCustomAttribute<WorkFlowDataFormAttribute>()?.Name == dataFormName);
        if (dvType is not null)
        {
            // The condition group is rendered as conditional JSON for dvType, parsed by SqlSugar
            // into conditional models and applied to a query built from the type object.
            string json = condition.ToConditionalJson(dvType).ToString()!;
            var conditions = db.Utilities.JsonToConditionalModels(json);
            QueryMethodInfo info = db.QueryableByObject(dvType).Where(conditions);
            // True when at least one row matches. The caller adds an Id condition, so this tests
            // whether the instance's own business record meets the branch conditions.
            return info.Any();
        }
        return false;
    }

    /// <summary>
    /// 执行指定类型的工作流节点处理器
    /// </summary>
    /// <param name="name">类型名称</param>
    /// <param name="status">执行的动作状态（通过PASS，驳回REJECT）</param>
    /// <param name="db">数据库对象</param>
    /// <param name="context">节点执行的上下文</param>
    /// <exception cref="Exception">执行失败的时候，抛出异常</exception>
    internal static async Task ExecWorkNodeHandler(string name,
        ProcessNodeExecStatusEnum status,
        ISqlSugarClient db,
        WorkNodeHandlerContext context)
    {
        // Handler types are searched only in this library's assembly and the entry assembly; a
        // null entry assembly falls back to an empty type list.
        var assemblies = new List<Assembly> { typeof(WorkFlowServiceImpl).Assembly, Assembly.GetEntryAssembly()! };
        var allTypes = assemblies.SelectMany(item => item?.GetTypes() ?? []);

        // Matches by full type name; the type must implement IWorkNodeHandler and must not be the
        // interface itself. The first match wins.
        var handleType = allTypes.FirstOrDefault(item => typeof(IWorkNodeHandler).IsAssignableFrom(item) && !item.IsInterface && item.FullName == name);

        if (handleType is not null) // 找到了该类型
        {
            // A registered service is preferred so handlers can get dependencies; otherwise a
            // parameterless constructor is used.
            var instance = SysaLio.GetService(handleType) ?? Activator.CreateInstance(handleType);

            if (instance is IWorkNodeHandler handler)
            {
                // Only PASS goes to PassHandler; every other status runs RejectHandler.
                if (status == ProcessNodeExecStatusEnum.PASS)
                {
                    await handler.PassHandler(db, context);
                }
                else
                {
                    await handler.RejectHandler(db, context);
                }
            }
            else
            {
                throw new Exception($"【{name}】执行失败！{name}:实例无法创建！");
            }
        }
        else // 没找到该类型
        {
            throw new Exception($"【{name}】执行失败，未找到类型！");
        }
    }

    /// <summary>
    /// 获取下一个流程节点，该节点可能是正常的节点或者条件组中的条件节点
    /// </summary>
    /// <param name="dbClient">ISqlSugarClient object.</param>
    /// <param name="prevNodeId">The prev node id.</param>
    /// <param name="parentId">The parent id.</param>
    protected static async Task<ProcessNodeEntity> GetNextExecNode(ISqlSugarClient dbClient, long prevNodeId, long? parentId)
    {

        // A node inside a branch that has no successor climbs to its parent. For example, with
        // node 7 under parent 3 and no node whose PrevNodeId is 7, the search continues from 3.
        if (parentId is not null && !await dbClient.Queryable<ProcessNodeEntity>().AnyAsync(it => it.PrevNodeId == prevNodeId))
        {
            prevNodeId = (long)parentId;
        }

        // The ParentNodeId filter skips a condition group's branch children, which also point back
        // to the group through PrevNodeId. Only the node after the group is matched.
        return await dbClient.Queryable<ProcessNodeEntity>().SingleAsync(it => it.PrevNodeId == prevNodeId && it.ParentNodeId != prevNodeId);
    }
    #endregion
    /// <summary>
    /// 获取审批人ID列表
    /// </summary>
    /// <param name="db">数据库对象</param>
    /// <param name="senderId">启动者（发起者）ID</param>
    /// <param name="options">节点配置选项</param>
    /// <returns>审批人ID列表</returns>
    public virtual async Task<List<long>> GetProcesserList(ISqlSugarClient db, long senderId, ProcessNodeOptionsBo? options)
    {
        // MEMBER returns the configured ids, ROLE returns the members holding any listed role, and
        // SENDER returns the launcher. Any other type, or null options, yields null.
        List<long>? processers = options?.Type switch
        {
            "MEMBER" => options.ProcesserList,
            "ROLE" => await db.Queryable<BelraNo.Ms.Data.Entitys.MsMemberRoleEntity>().Where(item => options.ProcesserList.Contains(item.RoleId))
             .Select(item => item.MemberId).ToListAsync()!,
            "SENDER" => [senderId],
            _ => null
        };
        // Falls back to DefaultProcesserList when the resolved list is null or empty, and to an
        // empty list when that is empty too. For example, a ROLE node whose roles have no members
        // uses the default list.
        return processers?.Count > 0
            ? processers
            : options?.DefaultProcesserList?.Count > 0 ? options.DefaultProcesserList : [];
    }

    /// <summary>
    /// 发起流程
    /// </summary>
    /// <param name="senderId">发起人ID</param>
    /// <param name="processId">流程ID</param>
    /// <param name="formData">表单数据</param>
    /// <returns>流程ID</returns>
    /// <exception cref="Exception">异常信息</exception>
    public virtual async Task<long> Request(long senderId, long processId, object formData)
    {
        // The repeat check below rejects a launch when this sender already has a READY instance of
        // the same process and the process disallows repeats.
        var process = await DbClient.Queryable<ProcessEntity>().SingleAsync(it => it.Id == processId);

        // 对于不能重复发起的流程，但是有一个发起者，一个流程正在执行的，就不能重复发起！
        if (!process.AllowRepeatedLaunch && await DbClient.Queryable<ProcessApprovalRecordEntity>()
            .AnyAsync(it => it.ProcessId == processId && it.SenderId == senderId && it.Status == ApprovalStatusEnum.READY))
        {
            throw new Exception("不能重复发起！");
        }

        // 获取发起流程节点
        var startProcessNode = await DbClient.Queryable<ProcessNodeEntity>().SingleAsync(it => it.Id == process.StartNodeId);
        // The start node is found through the process's StartNodeId; its options give the form
        // name used for saving and for later branch conditions.
        if (startProcessNode is not null)
        {
            // Form saving and both inserts share one transaction, so a failed save leaves no
            // approval record behind.
            try
            {
                // 开启事务
                await DbClient.Ado.BeginTranAsync();

                // 保存业务数据!
                long? refDataRecId = null;
                // Form data is saved only when the start node names a form and data was sent;
                // otherwise RecId stays null.
                if (startProcessNode.Options is not null && !string.IsNullOrEmpty(startProcessNode.Options.DataFormName) && formData is not null)
                {
                    // The returned id becomes the instance's RecId. Condition branches and END
                    // actions later find the business record by this id.
                    refDataRecId = CallDbDataServiceProviderSave(startProcessNode.Options.DataFormName, formData);
                }

                // 1. 创建流程审批记录实体对象, 设置相关属性
                // 2. 保存流程审批记录
                var processApprovalRecordId = await DbClient.Insertable(new ProcessApprovalRecordEntity
                {
                    ProcessId = process.Id,
                    RecId = refDataRecId,
                    DataFormName = startProcessNode.Options?.DataFormName,
                    SenderId = senderId,
                    Status = ApprovalStatusEnum.READY // 待审批中，因为审批是多人的，在审批表示待审批，等到审批结果出来了，再把状态设置为正确！
                }).AutoExecuteReturnRecIdAsync();


                // 1. 创建流程审批记录实体对象, 设置相关属性
                // 2. 保存节点执行记录
                await DbClient.Insertable(new ProcessNodeExecRecordEntity
                {
                    ProcessNodeId = process.StartNodeId,
                    ProcessApprovalRecordId = processApprovalRecordId,
                    Status = ProcessNodeExecStatusEnum.PASS,
                    Desc = startProcessNode.Desc,
                }).AutoExecuteReturnRecIdAsync();

                // 提交事务
                await DbClient.Ado.CommitTranAsync();

                // 2. 开启一个线程【执行下一步流程任务 ProcessNextNode 方法，且不能阻塞此线程执行】
                ProcessNextNode(senderId, startProcessNode.ProcessId, startProcessNode.Id, ProcessNodeExecStatusEnum.PASS, processApprovalRecordId, startProcessNode.ParentNodeId);

            }
            catch (Exception)
            {
                // Rolls back the form save and inserts when any step before the commit throws,
                // then rethrows to the caller.
                await DbClient.Ado.RollbackTranAsync();
                throw;
            }

            // ProcessNextNode was started without await, so the process id returns while later
            // nodes may still be processed. Errors from those nodes are logged, not thrown here.
            return processId;
        }
        else throw new Exception("流程数据异常！");
    }

    /// <summary>
    /// 审批节点
    /// </summary>
    /// <param name="nodeExecId">节点执行记录ID</param>
    /// <param name="approvalId">审批人ID（当前登录人）</param>
    /// <param name="status">审批状态（通过PASS，驳回REJECT）</param>
    /// <param name="reason">理由</param>
    /// <returns></returns>
    public virtual async Task Approval(long nodeExecId, long approvalId, ApprovalStatusEnum status, string reason)
    {
        // A separate copy lets the default action or an AND rejection set the node outcome, while
        // the approver's own row keeps the submitted status.
        var approvalStatus = status;

        try
        {
            await DbClient.Ado.BeginTranAsync();
            // These rows are read before this approver's row is updated, so every count below
            // excludes the current decision. The query that follows takes a row lock for the
            // transaction, and the PROCESSING filter makes an already finished node return null.
            var allApprovalNodeRecords = await DbClient.Queryable<ProcessNodeApprovalRecordEntity>().Where(it => it.ProcessNodeExecRecordId == nodeExecId).ToListAsync();

            // 1. 获取当前人审批的记录数据
            var execNodeData = await DbClient.Queryable<ProcessNodeExecRecordEntity>()
                .TranLock(DbLockType.Wait)
                .LeftJoin<ProcessNodeEntity>((pnc, pn) => pnc.ProcessNodeId == pn.Id)
                .LeftJoin<ProcessApprovalRecordEntity>((pnc, pn, par) => pnc.ProcessApprovalRecordId == par.Id)
                .LeftJoin<ProcessNodeApprovalRecordEntity>((pnc, pn, par, pnar) => pnar.ProcessNodeExecRecordId == pnc.Id && pnar.ApprovalId == approvalId)
                .Where((pnc, pn, par, pnar) => pnc.Id == nodeExecId && pnc.Status == ProcessNodeExecStatusEnum.PROCESSING) // 此节点已经被执行过一次，就不在执行了！
                .Select((pnc, pn, par, pnar) => new
                {
                    Id = pnc.Id,
                    ProcessApprovalRecordId = pnc.ProcessApprovalRecordId,
                    Desc = pnc.Desc,
                    SenderId = par.SenderId,

                    NodeId = pn.Id,
                    PrevNodeId = pn.PrevNodeId,
                    ProcessId = pn.ProcessId,
                    ParentNodeId = pn.ParentNodeId,
                    NodeDesc = pn.Desc,
                    NodeOptions = pn.Options,
                    NodeSortNo = pn.SortNo,

                    NodeApprovalRecordId = pnar.Id,
                }).SingleAsync();


            // 2. 验证审批数据是否存在
            if (execNodeData is null)
            {
                // Null means the execution record is missing or no longer PROCESSING.
                throw new Exception("该审批已被处理！");
            }


            // 3. 验证执行人是否合法
            var processers = await GetProcesserList(DbClient, execNodeData.SenderId, execNodeData.NodeOptions);

            // 3.1 如果不合法（意思是，审批人是处于审批中状态，并不在流程审批实体表中，说明已经被移除）
            // 3.2 审批人不存在或者已被移除，就执行默认处理方式
            bool isSkip = false;
            // With no resolvable approvers, the node's DefaultAction decides: AUTO_PASS passes,
            // anything else rejects. In this branch the caller's own row is neither checked nor
            // updated.
            if (processers.Count is 0)
            {
                approvalStatus = execNodeData.NodeOptions?.DefaultAction switch
                {
                    DefaultApprovalActionEnum.AUTO_PASS => ApprovalStatusEnum.PASS,
                    DefaultApprovalActionEnum.AUTO_REJECT => ApprovalStatusEnum.REJECT,
                    _ => ApprovalStatusEnum.REJECT,
                };
                isSkip = true;
            }
            else
            {
                // 3.3 审批人须在该节点上仍待审批
                if (!allApprovalNodeRecords.Any(it => it.ApprovalId == approvalId && it.Status == ApprovalStatusEnum.READY)) throw new Exception("无效的审批行为！");

                // 4. 更新审批表数据
                await DbClient.Updateable<ProcessNodeApprovalRecordEntity>().SetColumns(it => it.Status == status)
                    .SetColumns(it => it.Reason == reason)
                    .Where(it => it.Id == execNodeData.NodeApprovalRecordId).ExecuteCommandAsync();

                // 获取审批方式
                switch (execNodeData.NodeOptions?.ApprovalMethod)
                {
                    // Before this switch, the caller must have a READY row, and that row was set
                    // to the submitted status and reason. OR: any pass ends the node. A reject
                    // ends it only from the last approver left; for example, with 3 approvers and
                    // 2 earlier rejects, 3 − 2 = 1 ends the node as REJECT.
                    case ApprovalMethodEnum.OR:

                        // 或签
                        if (approvalStatus is ApprovalStatusEnum.REJECT && processers.Count - allApprovalNodeRecords.Count(it => it.Status == ApprovalStatusEnum.REJECT) == 1 ||
                            approvalStatus is ApprovalStatusEnum.PASS)
                        {
                            isSkip = true;
                        }
                        break;

                    // AND: any reject ends the node at once as REJECT. A pass ends it only when it
                    // is the last one missing; for example, with 3 approvers and 2 earlier passes,
                    // 3 − 2 = 1.
                    case ApprovalMethodEnum.AND:

                        // 会签
                        var isLastToPass = processers.Count - allApprovalNodeRecords.Count(it => it.Status == ApprovalStatusEnum.PASS) == 1;

                        if (isLastToPass && approvalStatus == ApprovalStatusEnum.PASS)
                        {
                            isSkip = true;
                        }
                        else if (approvalStatus == ApprovalStatusEnum.REJECT) // 已经有人拒绝啦，直接结果提前出来
                        {
                            approvalStatus = ApprovalStatusEnum.REJECT;
                            isSkip = true;
                        }
                        break;


                    // Any other method, including SEQUENCE, works one approver at a time; a reject
                    // ends the node immediately.
                    default:
                        if (approvalStatus is ApprovalStatusEnum.REJECT)
                        {
                            isSkip = true;
                        }
                        else if (approvalStatus is ApprovalStatusEnum.PASS)
                        {
                            // ===========只有 审批并且审批通过的时候执行的代码====================

                            // 依次审批，还有审批人未审批时，创建下一位审批人的审批记录
                            if (processers.Count > allApprovalNodeRecords.Count)
                            {
                                // 创建新的审批记录
                                await DbClient.Insertable(new ProcessNodeApprovalRecordEntity
                                {
                                    ProcessNodeExecRecordId = execNodeData.Id,
                                    Status = ApprovalStatusEnum.READY,
                                    ApprovalId = processers[allApprovalNodeRecords.Count],
                                }).AutoExecuteReturnRecIdAsync();
                            }
                            else
                            {
                                // All resolved approvers have a row and the last one passed, so
                                // the node finishes as PASS. The next approver is processers[rows
                                // read], which relies on GetProcesserList returning the same order
                                // each time; for example, after 1 of 3 rows the next is
                                // processers[1].
                                isSkip = true;
                            }
                        }
                        break;
                }
            }


            // 流程继续往下执行
            if (isSkip)
            {
                // A finished node becomes PASS or REJECT, updated only while still PROCESSING.
                // ProcessNextNode then starts unawaited on its own client, so this transaction
                // commits while it runs.
                ProcessNodeExecStatusEnum processNodeExecState = approvalStatus switch
                {
                    ApprovalStatusEnum.PASS => ProcessNodeExecStatusEnum.PASS,
                    _ => ProcessNodeExecStatusEnum.REJECT,
                };

                // 更新节点状态
                await DbClient.Updateable<ProcessNodeExecRecordEntity>().SetColumns(it => it.Status == processNodeExecState)
                .Where(it => it.Id == execNodeData.Id && it.Status == ProcessNodeExecStatusEnum.PROCESSING).ExecuteCommandAsync();

                // 2. 开启一个线程【执行下一步流程任务 ProcessNextNode 方法，且不能阻塞此线程执行】
                ProcessNextNode(execNodeData.SenderId, execNodeData.ProcessId,
                    execNodeData.NodeId, processNodeExecState, execNodeData.ProcessApprovalRecordId, execNodeData.ParentNodeId);

            }

            // An unfinished node, such as an AND node still waiting for passes, only keeps the
            // approver's row update.
            await DbClient.Ado.CommitTranAsync();
        }
        catch (Exception)
        {
            // Undoes the approver row update, any new SEQUENCE row and the node status change,
            // then rethrows.
            await DbClient.Ado.RollbackTranAsync();
            throw;
        }
    }

    /// <summary>
    /// 流程推进
    /// </summary>
    /// <param name="senderId"></param>
    /// <param name="processId"></param>
    /// <param name="nodeId"></param>
    /// <param name="execStatus"></param>
    /// <param name="processApprovalRecordId"></param>
    /// <param name="nodeParentId"></param>
    public virtual async void ProcessNextNode(long senderId, long processId,
        long nodeId, ProcessNodeExecStatusEnum execStatus, long processApprovalRecordId, long? nodeParentId)
    {
        // Being async void, callers cannot await this method. Every failure ends in the catch
        // below and is only logged.
        try
        {
            // A copied client keeps this work apart from the caller's client and any transaction
            // open on it.
            var db = DbClient.CopyNew();
            // PROCESSING moves nowhere. PASS finds the following node. Anything else jumps
            // straight to the process's END node and skips the remaining nodes.
            ProcessNodeEntity? nextProcessNode = execStatus switch
            {
                ProcessNodeExecStatusEnum.PROCESSING => null,
                ProcessNodeExecStatusEnum.PASS => await GetNextExecNode(db, nodeId, nodeParentId),
                _ => await db.Queryable<ProcessNodeEntity>()
                       .SingleAsync(it => it.ProcessId == processId && it.Type == ProcessNodeTypeEnum.END),
            };

            // With no next node nothing is recorded and the flow stops.
            if (nextProcessNode is not null)
            {
                // 2. 创建下阶段节点记录
                var nodeExecRecord = new ProcessNodeExecRecordEntity
                {
                    ProcessNodeId = nextProcessNode.Id,
                    ProcessApprovalRecordId = processApprovalRecordId,
                    Status = ProcessNodeExecStatusEnum.PASS,
                    Desc = nextProcessNode.Desc,
                };

                switch (nextProcessNode.Type)
                {
                    // Approver nodes wait as PROCESSING until Approval finishes them; the default
                    // PASS stays for every other type.
                    case ProcessNodeTypeEnum.APPROVER: // 审批节点会暂停！
                        nodeExecRecord.Status = ProcessNodeExecStatusEnum.PROCESSING;
                        break;
                    case ProcessNodeTypeEnum.SENDER: // 会签或者或签都无所谓，因为他只有一个人以及一个条件
                    case ProcessNodeTypeEnum.RECIPIENT:
                    case ProcessNodeTypeEnum.CONDITION_GROUP: // 条件组是直接到条件的，所以一定会执行掉条件
                    case ProcessNodeTypeEnum.CONDITION: // 条件成功会直接走向
                    case ProcessNodeTypeEnum.NOTIFICATION: // 消息通知是自动已推送状态
                        nodeExecRecord.Status = ProcessNodeExecStatusEnum.PASS;
                        break;
                    // END and unknown types keep PASS and only get the end description.
                    case ProcessNodeTypeEnum.END:
                    default:
                        nodeExecRecord.Desc = "流程结束";
                        break;
                }


                // 1. 创建流程审批记录实体对象, 设置相关属性
                // 2. 保存流程审批记录
                nodeExecRecord.Id = await db.Insertable(nodeExecRecord).AutoExecuteReturnRecIdAsync();

                // The instance record supplies RecId, the business record id used by branch
                // conditions and END actions.
                var approvalEntity = await db.Queryable<ProcessApprovalRecordEntity>().SingleAsync(par => par.Id == processApprovalRecordId);
                // These values describe where a recursive call continues; a condition group
                // replaces them with the chosen branch node.
                long processNodeId = nextProcessNode.Id;
                long? nextNodeParentId = nextProcessNode.ParentNodeId;
                ProcessNodeOptionsBo? opsBo = nextProcessNode.Options;
                ProcessNodeExecStatusEnum recStatus = nodeExecRecord.Status;
                switch (nextProcessNode.Type)
                {
                    #region 审批节点（审批人审批！）
                    // Approver rows point at the execution record just inserted, whose id came
                    // back from the insert. The flow pauses here and resumes only through
                    // Approval.
                    case ProcessNodeTypeEnum.APPROVER:
                        // 获取决策人
                        var processers = await GetProcesserList(db, senderId, opsBo);

                        // With no approvers, no rows are created; the node stays PROCESSING until
                        // Approval applies its default action.
                        if (processers.Count > 0)
                        {
                            switch (opsBo?.ApprovalMethod)
                            {
                                // OR and AND open a READY row for every approver at once.
                                case ApprovalMethodEnum.OR:
                                case ApprovalMethodEnum.AND:
                                    await db.Insertable(processers.Select(approvalId => new ProcessNodeApprovalRecordEntity
                                    {
                                        ProcessNodeExecRecordId = nodeExecRecord.Id,
                                        Status = ApprovalStatusEnum.READY,
                                        ApprovalId = approvalId,
                                    }).ToList()).AutoExecuteReturnRecIdAsync();
                                    break;
                                // SEQUENCE opens only the first approver's row; Approval adds the
                                // next one after each pass.
                                case ApprovalMethodEnum.SEQUENCE:
                                    await db.Insertable(new ProcessNodeApprovalRecordEntity
                                    {
                                        ProcessNodeExecRecordId = nodeExecRecord.Id,
                                        Status = ApprovalStatusEnum.READY,
                                        ApprovalId = processers[0],
                                    }).AutoExecuteReturnRecIdAsync();
                                    break;
                                // Other or missing methods create no rows at all.
                                default:
                                    break;
                            }
                        }
                        break;
                    #endregion
                    #region 条件组节点（形参决策人！）
                    case ProcessNodeTypeEnum.CONDITION_GROUP: // 条件组将根据条件来设置下一个节点！
                        // Branch children both point to the group as parent and as previous node,
                        // and are tried in SortNo order.
                        var conditionNodes = await db.Queryable<ProcessNodeEntity>().Where(pn => pn.ParentNodeId == nextProcessNode.Id && pn.PrevNodeId == nextProcessNode.Id).OrderBy(it => it.SortNo).ToListAsync();

                        // 获取当前流程表单的业务数据

                        var pn = await db.Queryable<ProcessNodeEntity>()
                            .LeftJoin<ProcessEntity>((pn, p) => p.StartNodeId == pn.Id)
                            .Where((pn, p) => pn.ProcessId == processId && p.Id == processId)
                            .FirstAsync();

                        // The process's start node is loaded to get the form name that branch
                        // conditions are evaluated against.
                        bool isHasNext = false;
                        string? remark = "";
                        if (pn.Options is not null && !string.IsNullOrEmpty(pn.Options.DataFormName)) // 存在表单
                        {
                            foreach (var conditionNode in conditionNodes)
                            {
                                // The remark restarts from each branch's own description, so the
                                // saved remark describes only the chosen branch.
                                remark = conditionNode.Desc ?? "";
                                var conditionOptions = conditionNode.Options;
                                if (conditionOptions is not null && conditionOptions.Conditions is not null) // 存在条件
                                {
                                    // 如果是最后一个，那么直接让其执行，表示进入默认处理！
                                    if (conditionNodes[^1] == conditionNode)
                                    {
                                        isHasNext = true; // 表示成功
                                        remark += "，其他条件不成立，进入默认执行分支！";
                                    }
                                    else
                                    {
                                        // 具体执行当前条件节点
                                        var query_conditions = QueryConditionGroup.JArrayToQueryConditionGroup(conditionNode.Options.Conditions);
                                        // Limits the condition query to this instance's business
                                        // record, so the test is whether that record meets the
                                        // branch.
                                        query_conditions = query_conditions.AddWhere("Id", approvalEntity.RecId.ToString());

                                        // 执行过程中的不成立，将会跳出调用本方法
                                        isHasNext = HasDataListByDataForm(db, pn.Options.DataFormName, query_conditions);

                                        remark += isHasNext ? "，执行成功！" : "，执行失败！";
                                    }
                                }
                                else
                                {
                                    // A branch without conditions is taken as soon as it is
                                    // reached, and later branches are not tried.
                                    isHasNext = true; // 表示成功
                                    remark += "，其他条件不成立，进入默认执行分支！";
                                }

                                if (isHasNext)
                                {
                                    // The chosen condition node gets its own PASS record with the
                                    // remark, and the flow continues from it. GetNextExecNode then
                                    // enters the branch's first node, or moves past the group if
                                    // the branch is empty.
                                    processNodeId = conditionNode.Id;
                                    nextNodeParentId = conditionNode.ParentNodeId;
                                    recStatus = ProcessNodeExecStatusEnum.PASS;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // Without a form on the start node no branch is chosen, so nothing
                            // below runs and the flow stops at this group.
                            remark = "";
                        }

                        // 这条逻辑会在条件执行成功的时候执行！
                        if (isHasNext)
                        {
                            // 记录
                            await db.Insertable(new ProcessNodeExecRecordEntity
                            {
                                ProcessNodeId = processNodeId,
                                ProcessApprovalRecordId = processApprovalRecordId,
                                Status = ProcessNodeExecStatusEnum.PASS,
                                Desc = remark,
                            }).AutoExecuteReturnRecIdAsync();

                            // 继续该条件以后的流程
                            ProcessNextNode(senderId, processId, processNodeId, recStatus, processApprovalRecordId, nextNodeParentId);
                        }

                        break;
                    #endregion
                    #region 节点【发起者、接收者】
                    // Reaching a sender or condition node records it but does not continue the
                    // flow.
                    case ProcessNodeTypeEnum.SENDER: // 当前版本暂时不开启下阶段的设置。
                    case ProcessNodeTypeEnum.CONDITION:
                        break;
                    case ProcessNodeTypeEnum.RECIPIENT: // 接收者一旦获取后，将不能再变更！

                        // Recipients are resolved like approvers, including the default list
                        // fallback.
                        var recipients = await GetProcesserList(db, senderId, opsBo);
                        // Recipient rows store the execution record id and instance id. The flow
                        // continues right away, with or without recipients.
                        if (recipients.Count > 0)
                        {
                            // 插入接收者数据
                            await db.Insertable(recipients.Select(recipientId => new ProcessRecipientRecordEntity
                            {
                                ProcessNodeId = nodeExecRecord.Id,
                                ProcessApprovalRecordId = nodeExecRecord.ProcessApprovalRecordId,
                                RecipientId = recipientId,
                            }).ToList()).AutoExecuteReturnRecIdAsync();
                        }
                        ProcessNextNode(senderId, processId, processNodeId, recStatus, processApprovalRecordId, nextNodeParentId);
                        break;

                    //选择推送方式通知给决策人；
                    case ProcessNodeTypeEnum.NOTIFICATION: // 决策人不能变更的

                        // A notification is pushed only when the title, content and channel types
                        // are all set; otherwise the node is passed silently.
                        if (opsBo is not null && opsBo.Title is not null && opsBo.Content is not null && opsBo.NotificationTypes is not null)
                        {
                            var receivers = await GetProcesserList(db, senderId, opsBo);
                            if (receivers.Count > 0)
                            {
                                // One message goes to all receivers over every configured channel,
                                // and the channel list is also stored on the message as a
                                // comma-joined string.
                                await MsNotify.PushMessage(opsBo.NotificationTypes.ToArray(), receivers, new BelraNo.Ms.Data.Entitys.MsMessageEntity
                                {
                                    Title = opsBo.Title,
                                    Content = opsBo.Content,
                                    SenderId = senderId,
                                    NotificationType = string.Join(",", opsBo.NotificationTypes),
                                });
                            }
                        }
                        // The flow continues after the notification step, whether or not anything
                        // was sent.
                        ProcessNextNode(senderId, processId, processNodeId, recStatus, processApprovalRecordId, nextNodeParentId);
                        break;
                    case ProcessNodeTypeEnum.END:
                    default:
                        // The final result follows how END was reached: the PASS path gives PASS,
                        // and a jump after a rejection gives REJECT.
                        ApprovalStatusEnum approvalState = execStatus == ProcessNodeExecStatusEnum.PASS ? ApprovalStatusEnum.PASS : ApprovalStatusEnum.REJECT;
                        string? memo = "";

                        try
                        {
                            // IsExecFunc with a handler name wins; otherwise a dataview field on
                            // the business record is set to the pass or reject value.
                            if (opsBo?.Result is not null)
                            {
                                if (opsBo.Result.IsExecFunc && !string.IsNullOrEmpty(opsBo.Result.HandlerName))
                                {
                                    // The handler gets the copied client and the business record
                                    // id; a null RecId throws here and leads to the generic error
                                    // below.
                                    await ExecWorkNodeHandler(opsBo.Result.HandlerName,
                                        approvalState == ApprovalStatusEnum.PASS ? ProcessNodeExecStatusEnum.PASS : ProcessNodeExecStatusEnum.REJECT,
                                        db, new WorkNodeHandlerContext() { RecId = approvalEntity.RecId.Value });
                                }
                                else if (!string.IsNullOrEmpty(opsBo.Result.ModifyDataviewName) && !string.IsNullOrEmpty(opsBo.Result.ModifyDataviewFieldName))
                                {
                                    // 准备数据
                                    var modifyData = new Dictionary<string, object>
                                    {
                                        ["Id"] = approvalEntity.RecId,
                                        [opsBo.Result.ModifyDataviewFieldName] = approvalState == ApprovalStatusEnum.PASS ? opsBo.Result.ModifyDataviewFieldValue : opsBo.Result.RejectModifyDataviewFieldValue
                                    };

                                    // 设置数据保存和事务
                                    CallDbDataServiceProviderSave(opsBo.Result.ModifyDataviewName!, modifyData);
                                }
                            }

                        }
                        catch (AppFriendlyException ex)
                        {
                            // A failing result action turns the outcome into REJECT and stores the
                            // friendly message as the memo.
                            approvalState = ApprovalStatusEnum.REJECT;
                            memo = $"审批完成时：{ex.Message}!";
                        }
                        catch (Exception)
                        {
                            // Any other failure also turns the outcome into REJECT, with a generic
                            // memo.
                            approvalState = ApprovalStatusEnum.REJECT;
                            memo = $"审批完成时：发生意外错误!";
                        }
                        finally
                        {
                            // 更新审批记录实体表
                            await db.Updateable<ProcessApprovalRecordEntity>().SetColumns(it => it.Status == approvalState)
                                .SetColumns(it => it.Memo == memo).Where(it => it.Id == processApprovalRecordId && it.Status == ApprovalStatusEnum.READY).ExecuteCommandAsync();
                        }
                        // The finally block sets the status and memo only while the instance is
                        // READY, so a later END cannot overwrite a finished result.
                        break;
                        #endregion
                }
            }
        }
        catch (Exception ex)
        {
            // Errors from any step, including nested calls made before their own first await, end
            // here and are only logged; records already written stay.
            Log.Error("执行流程时发生异常：" + ex.Message, ex);
        }
    }

}
