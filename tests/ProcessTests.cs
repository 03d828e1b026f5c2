/*
 * Exercises the DB-configured processes through the HTTP API and the database. Each test builds a
 * process with process/add, which creates a sender node and an end node. It links further nodes
 * through prevNodeId (and parentNodeId inside a condition group), has member 1 start a request,
 * and has members answer its approval nodes. Node types are sent as numbers: approvers 1,
 * recipients 2, groups 3, conditions 4, notifications 6 and the end 7. Requests finish in the
 * background, so waits poll through BpmHost.Until, and all tests share one host, so reads filter
 * by process or record id.
 */
using System.Net;
using System.Text.Json;
using BelraNo.Bpm.Data.Entitys;
using BelraNo.Bpm.Data.Enums;
using BelraNo.Bpm.Example;
using BelraNo.Ms.Data.Entitys;
using SqlSugar;

namespace BelraNo.Bpm.Tests;

/// <summary>
/// Processes (DB-configured): ProcessController, ProcessNodeController, WorkFlowController and WorkFlowServiceImpl.
/// </summary>
public class ProcessTests(BpmHost host) : IClassFixture<BpmHost>
{
    /// <summary>
    /// End-node options: on pass the Leave form's Status field gets the first value, and on reject
    /// the second, as FormStatus later reads back.
    /// </summary>
    private static readonly object EndResult = new
    {
        result = new { modifyDataviewName = "Leave", modifyDataviewFieldName = "Status", modifyDataviewFieldValue = "已批准", rejectModifyDataviewFieldValue = "已驳回" }
    };

    /// <summary>
    /// The list spans every process in the shared database, so it is filtered here. Callers index
    /// into it and so rely on the endpoint's order.
    /// </summary>
    private async Task<JsonElement[]> Nodes(long processId) => (await host.Json(1, "process-node/all-list", new { })).EnumerateArray()
        .Where(node => node.GetProperty("processId").GetInt64() == processId).ToArray();

    // 新流程：返回流程、发起人节点、结束节点的ID
    private async Task<(long Process, long Sender, long End)> NewProcess(bool allowRepeatedLaunch = true)
    {
        var process = (await host.Json(1, "process/add", new { name = "请假", dataFormName = "Leave", allowRepeatedLaunch })).GetInt64();
        var nodes = await Nodes(process);
        // Relies on the new sender node being listed first and the end node second.
        return (process, nodes[0].GetProperty("id").GetInt64(), nodes[1].GetProperty("id").GetInt64());
    }

    private async Task<long> AddNode(object node) => (await host.Json(1, "process-node/add", node)).GetInt64();

    /// <summary>
    /// Posting the end node's own id updates that node instead of adding one, moving it after
    /// prevNodeId. AddNode_InsertsThenUpdatesAndListsItsOptions checks that the node count stays
    /// three.
    /// </summary>
    private Task EndAfter(long process, long end, long prevNodeId, object? options = null)
        => AddNode(new { id = end, processId = process, prevNodeId, type = 7, desc = "流程结束", options = options ?? EndResult });

    /// <summary>
    /// Approvers are named member ids. When none are given, AUTO_PASS decides the node, as the last
    /// case of Approval_FollowsTheNodesApprovalMethod shows.
    /// </summary>
    private Task<long> Approver(long process, long prevNodeId, ApprovalMethodEnum approvalMethod, params long[] members) => AddNode(new
    {
        processId = process, prevNodeId, type = 1, desc = "审批",
        options = new { type = "MEMBER", processerList = members, approvalMethod, defaultAction = DefaultApprovalActionEnum.AUTO_PASS }
    });

    // 由成员 1 发起申请，返回申请记录ID
    private async Task<long> Start(long process, int days = 2)
    {
        await host.Json(1, "work-flow/start", new { processId = process, data = new { days, reason = "探亲" } });
        // The start call's answer is not used; the newest record of this process is taken as the
        // one just started.
        return (await host.Db.Queryable<ProcessApprovalRecordEntity>().Where(it => it.ProcessId == process)
            .OrderBy(it => it.Id, OrderByType.Desc).FirstAsync()).Id;
    }

    // 审批节点的执行记录先于它的审批人记录写入：两者都在才算等到
    private async Task<ProcessNodeExecRecordEntity> Waiting(long record, bool hasApprovers = true)
    {
        // First waits for an execution of this request that is still PROCESSING.
        var exec = await BpmHost.Until(() => host.Db.Queryable<ProcessNodeExecRecordEntity>()
            .FirstAsync(it => it.ProcessApprovalRecordId == record && it.Status == ProcessNodeExecStatusEnum.PROCESSING), exec => exec is not null);
        // With hasApprovers false the condition holds at once, for approval nodes that never get
        // approver records.
        await BpmHost.Until(() => Approvals(exec.Id), approvals => approvals.Count > 0 || !hasApprovers);
        return exec;
    }

    private Task<List<ProcessNodeApprovalRecordEntity>> Approvals(long nodeExec)
        => host.Db.Queryable<ProcessNodeApprovalRecordEntity>().Where(it => it.ProcessNodeExecRecordId == nodeExec).ToListAsync();

    private Task Approve(long member, long nodeExec, ApprovalStatusEnum status)
        => host.Json(member, "work-flow/approval", new { nodeExecId = nodeExec, status, reason = "意见" });

    private Task<ProcessApprovalRecordEntity> Finished(long record) => BpmHost.Until(() => host.Db.Queryable<ProcessApprovalRecordEntity>()
        .FirstAsync(it => it.Id == record), it => it.Status != ApprovalStatusEnum.READY);

    private async Task<string?> FormStatus(ProcessApprovalRecordEntity record)
        => (await host.Db.Queryable<LeaveDv>().FirstAsync(it => it.Id == record.RecId)).Status;

    /// <summary>
    /// Node ids in the order their executions were stored, which gives the path the request took.
    /// </summary>
    private async Task<long[]> ExecutedNodes(long record) => (await host.Db.Queryable<ProcessNodeExecRecordEntity>()
        .Where(it => it.ProcessApprovalRecordId == record).OrderBy(it => it.Id).ToListAsync()).Select(it => it.ProcessNodeId).ToArray();

    [Fact]
    public async Task CreateProcess_StartsWithASenderNodeLinkedToTheEnd()
    {
        var (process, sender, end) = await NewProcess();

        var nodes = await Nodes(process);
        // process/add also stores the sender node as the process's start node.
        Assert.Equal(sender, (await host.Db.Queryable<ProcessEntity>().FirstAsync(it => it.Id == process)).StartNodeId);
        // The sender node keeps the data form name given to process/add.
        Assert.Equal("Leave", nodes[0].GetProperty("options").GetProperty("dataFormName").GetString());
        Assert.Equal(7, nodes[1].GetProperty("type").GetInt32());
        // A new process is sender then end, with the end pointing back at the sender.
        Assert.Equal(sender, nodes[1].GetProperty("prevNodeId").GetInt64());
    }

    [Fact]
    public async Task AddNode_InsertsThenUpdatesAndListsItsOptions()
    {
        var (process, sender, end) = await NewProcess();
        // A condition node (Days above 3) placed after the sender; the end node is then moved
        // behind it.
        var condition = await AddNode(new
        {
            processId = process, prevNodeId = sender, type = 4,
            options = new { conditions = new[] { new { FieldName = "Days", ConditionalType = "GreaterThan", FieldValue = "3" } } }
        });
        await EndAfter(process, end, condition);

        var nodes = await Nodes(process);
        // Three nodes, not four: EndAfter updated the existing end node.
        Assert.Equal(3, nodes.Length);
        Assert.Equal(condition, nodes[1].GetProperty("prevNodeId").GetInt64());
        Assert.Equal("已驳回", nodes[1].GetProperty("options").GetProperty("result").GetProperty("rejectModifyDataviewFieldValue").GetString());
        // Field names posted as FieldName come back camelCased as fieldName.
        Assert.Equal("Days", nodes[2].GetProperty("options").GetProperty("conditions")[0].GetProperty("fieldName").GetString());
    }

    [Fact]
    public async Task NodeTypes_HaveTheirDisplayNames()
    {
        var types = await host.Json(1, "process-node/types");

        Assert.Contains(types.EnumerateArray(), t => t.GetProperty("label").GetString() == "条件组" && t.GetProperty("value").GetInt32() == 3);
    }

    [Fact]
    public async Task NodeHandler_IsListedAndRunsAtTheEndNode()
    {
        var handlers = await host.Json(1, "process-node/handlers");
        // Handlers are listed by the full type name that is used below as handlerName.
        Assert.Contains(handlers.EnumerateArray(), h => h.GetProperty("name").GetString() == typeof(LeaveResultHandler).FullName
            && h.GetProperty("desc").GetString() == "请假单审批结果");

        var (process, sender, end) = await NewProcess();
        // The end node runs the handler instead of the field mapping. With no approver in between,
        // the request finishes right after start, and the form must still read the pass value.
        await EndAfter(process, end, sender, new { result = new { isExecFunc = true, handlerName = typeof(LeaveResultHandler).FullName } });
        var record = await Finished(await Start(process));

        Assert.Equal(ApprovalStatusEnum.PASS, record.Status);
        Assert.Equal("已批准", await FormStatus(record));
    }

    [Fact]
    public async Task Processors_ListTheirTypesAndData()
    {
        var types = await host.Json(1, "process/processor/types");
        // Keys are sorted before comparing, so the endpoint's order does not matter.
        Assert.Equal(["MEMBER", "ROLE", "SENDER"], types.EnumerateArray().Select(t => t.GetProperty("key").GetString()).Order());

        var roles = await host.Json(1, "process/processor/data", new { type = "ROLE" });
        Assert.Equal(["经理", "人事"], roles.EnumerateArray().Select(r => r.GetProperty("name").GetString()));
        var members = await host.Json(1, "process/processor/data", new { type = "MEMBER", recIds = new[] { 2 } });
        Assert.Equal([2L], members.EnumerateArray().Select(m => m.GetProperty("id").GetInt64()));
    }

    [Fact]
    public async Task DataForms_ListTheExampleFormWithItsTitle()
    {
        var forms = await host.Json(1, "process/dataformList");

        Assert.Contains(forms.EnumerateArray(), f => f.GetProperty("name").GetString() == "Leave" && f.GetProperty("desc").GetString() == "请假单");
    }

    [Fact]
    public async Task Request_PassesOnlyAfterBothAndApprovers_ThenRecipientsNotificationAndEnd()
    {
        var (process, sender, end) = await NewProcess();
        // Both members 2 and 3 must pass this AND node.
        var approver = await Approver(process, sender, ApprovalMethodEnum.AND, 2, 3);
        // Recipients by role 2; the assertion below expects member 4 as the only stored recipient.
        var recipient = await AddNode(new { processId = process, prevNodeId = approver, type = 2, options = new { type = "ROLE", processerList = new[] { 2 } } });
        // Site notification to role 1; the messages with this title are expected for members 2 and
        // 3.
        var notification = await AddNode(new
        {
            processId = process, prevNodeId = recipient, type = 6,
            options = new { type = "ROLE", processerList = new[] { 1 }, notificationTypes = new[] { "SITE" }, title = "请假", content = "已审批" }
        });
        await EndAfter(process, end, notification);

        var record = await Start(process);
        var exec = await Waiting(record);
        // Under AND both approver records exist at once, unlike SEQUENCE below.
        Assert.Equal([2L, 3L], (await Approvals(exec.Id)).Select(a => a.ApprovalId).Order());
        await Approve(2, exec.Id, ApprovalStatusEnum.PASS);
        foreach (var member in new long[] { 2, 4 }) // 已审批的、不是审批人的都不能再审批
        {
            // Call is used because the refusal is not a success; the body is compared whole.
            var refused = await host.Call(member, "work-flow/approval", new { nodeExecId = exec.Id, status = ApprovalStatusEnum.REJECT, reason = "" });
            Assert.Equal("无效的审批行为！", await refused.Content.ReadAsStringAsync());
        }
        // One pass out of two leaves the request READY.
        Assert.Equal(ApprovalStatusEnum.READY, (await host.Db.Queryable<ProcessApprovalRecordEntity>().FirstAsync(it => it.Id == record)).Status);
        await Approve(3, exec.Id, ApprovalStatusEnum.PASS);

        var finished = await Finished(record);
        Assert.Equal(ApprovalStatusEnum.PASS, finished.Status);
        Assert.Equal("已批准", await FormStatus(finished));
        // The request runs every node in link order, the recipient and notification nodes
        // included.
        Assert.Equal([sender, approver, recipient, notification, end], await ExecutedNodes(record));
        Assert.Equal([4L], (await host.Db.Queryable<ProcessRecipientRecordEntity>().Where(it => it.ProcessApprovalRecordId == record).ToListAsync()).Select(r => r.RecipientId));
        Assert.Equal([2L, 3L], (await host.Db.Queryable<MsMessageEntity>().Where(it => it.Title == "请假").ToListAsync()).Select(m => m.ReceiverId).Order());

        // 两人同时通过（都等到数据库写锁释放）
        record = await Start(process);
        exec = await Waiting(record);
        // A transaction is opened on the test's client while both approvals are posted. The delay
        // keeps it open so that both requests are in flight before the commit.
        await host.Db.Ado.BeginTranAsync();
        var both = Task.WhenAll(Approve(2, exec.Id, ApprovalStatusEnum.PASS), Approve(3, exec.Id, ApprovalStatusEnum.PASS));
        await Task.Delay(500);
        await host.Db.Ado.CommitTranAsync();
        await both;
        // Both passes arriving together still end the request as a single PASS.
        Assert.Equal(ApprovalStatusEnum.PASS, (await Finished(record)).Status);
    }

    [Fact]
    public async Task Approval_FollowsTheNodesApprovalMethod()
    {
        // 或签：一人通过即可；一人驳回时等其他人，都驳回才驳回
        var (process, sender, end) = await NewProcess();
        // OR node with members 2 and 3, directly before the end.
        await EndAfter(process, end, await Approver(process, sender, ApprovalMethodEnum.OR, 2, 3));
        var record = await Start(process);
        // Member 3's pass alone ends the request.
        await Approve(3, (await Waiting(record)).Id, ApprovalStatusEnum.PASS);
        Assert.Equal(ApprovalStatusEnum.PASS, (await Finished(record)).Status);
        record = await Start(process);
        var exec = await Waiting(record);
        await Approve(2, exec.Id, ApprovalStatusEnum.REJECT);
        // After one reject the node is still PROCESSING, waiting on member 3.
        Assert.Equal(ProcessNodeExecStatusEnum.PROCESSING, (await host.Db.Queryable<ProcessNodeExecRecordEntity>().FirstAsync(it => it.Id == exec.Id)).Status);
        await Approve(3, exec.Id, ApprovalStatusEnum.REJECT);
        // The second reject makes the request a REJECT.
        Assert.Equal(ApprovalStatusEnum.REJECT, (await Finished(record)).Status);

        // 依次审批：第一位通过后才轮到第二位
        (process, sender, end) = await NewProcess();
        await EndAfter(process, end, await Approver(process, sender, ApprovalMethodEnum.SEQUENCE, 2, 3));
        record = await Start(process);
        exec = await Waiting(record);
        // SEQUENCE creates only the first approver's record at first.
        Assert.Equal([2L], (await Approvals(exec.Id)).Select(a => a.ApprovalId));
        await Approve(2, exec.Id, ApprovalStatusEnum.PASS);
        // Member 2's pass adds member 3's record and keeps member 2's.
        Assert.Equal([2L, 3L], (await Approvals(exec.Id)).Select(a => a.ApprovalId));
        await Approve(3, exec.Id, ApprovalStatusEnum.PASS);
        Assert.Equal(ApprovalStatusEnum.PASS, (await Finished(record)).Status);

        // 没有审批人：按默认处理方式（自动通过）
        (process, sender, end) = await NewProcess();
        // No members given, so the node has no approver records.
        await EndAfter(process, end, await Approver(process, sender, ApprovalMethodEnum.AND));
        record = await Start(process);
        // Json requires a success answer to member 2's reject, yet the request ends as PASS
        // through the default action.
        await Approve(2, (await Waiting(record, hasApprovers: false)).Id, ApprovalStatusEnum.REJECT);
        Assert.Equal(ApprovalStatusEnum.PASS, (await Finished(record)).Status);
    }

    [Fact]
    public async Task Reject_EndsTheRequestAndSetsTheRejectValue()
    {
        var (process, sender, end) = await NewProcess();
        await EndAfter(process, end, await Approver(process, sender, ApprovalMethodEnum.AND, 2, 3));
        var record = await Start(process);

        // Under AND one reject, here by member 3, ends the request.
        await Approve(3, (await Waiting(record)).Id, ApprovalStatusEnum.REJECT);

        var finished = await Finished(record);
        Assert.Equal(ApprovalStatusEnum.REJECT, finished.Status);
        // The reject value from EndResult is written to the form.
        Assert.Equal("已驳回", await FormStatus(finished));
    }

    [Fact]
    public async Task Request_OfAProcessThatForbidsRepeats_IsRefusedWhileOneIsOpen()
    {
        var (process, sender, end) = await NewProcess(allowRepeatedLaunch: false);
        // One approver who never answers keeps the first request open.
        await EndAfter(process, end, await Approver(process, sender, ApprovalMethodEnum.AND, 2));
        await Start(process);

        var again = await host.Call(1, "work-flow/start", new { processId = process, data = new { days = 1 } });

        // The refusal comes back as a server error whose body is the message.
        Assert.Equal(HttpStatusCode.InternalServerError, again.StatusCode);
        Assert.Equal("不能重复发起！", await again.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task ConditionGroup_TakesTheBranchTheFormMatches_ThenTheNodeAfterTheGroup()
    {
        var (process, sender, end) = await NewProcess();
        // Condition group (type 3) after the sender; its branches below point at it through both
        // prevNodeId and parentNodeId.
        var group = await AddNode(new { processId = process, prevNodeId = sender, type = 3 });
        // Branch tried first (sortNo 1): Days above 3.
        var longLeave = await AddNode(new
        {
            processId = process, prevNodeId = group, parentNodeId = group, type = 4, sortNo = 1,
            options = new { conditions = new[] { new { FieldName = "Days", ConditionalType = "GreaterThan", FieldValue = "3" } } }
        });
        // Branch with no conditions (sortNo 2), taken when the first branch does not match.
        var otherwise = await AddNode(new { processId = process, prevNodeId = group, parentNodeId = group, type = 4, sortNo = 2 });
        // Recipient node inside the long-leave branch, addressed to the request's sender.
        var longRecipient = await AddNode(new { processId = process, prevNodeId = longLeave, parentNodeId = group, type = 2, options = new { type = "SENDER" } });
        // The end hangs after the group itself, so either branch leads to it.
        await EndAfter(process, end, group);

        // 5 > 3, so the path is sender, group, long-leave branch, its recipient, then the end
        // after the group.
        var record = await Start(process, days: 5);
        Assert.Equal(ApprovalStatusEnum.PASS, (await Finished(record)).Status);
        Assert.Equal([sender, group, longLeave, longRecipient, end], await ExecutedNodes(record));

        // 1 fails Days > 3, so the unconditioned branch is taken, and it has no nodes before the
        // end.
        record = await Start(process, days: 1);
        Assert.Equal(ApprovalStatusEnum.PASS, (await Finished(record)).Status);
        Assert.Equal([sender, group, otherwise, end], await ExecutedNodes(record));
    }

    [Fact]
    public async Task WithoutAMember_TheModuleAnswers401()
    {
        // Without a member id no X-Member-Id header is sent; both a GET and a POST are refused
        // with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Call(null, "process-node/types")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Call(null, "approval/list", new { })).StatusCode);
    }
}
