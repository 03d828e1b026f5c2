/*
 * Drives the code-defined leave approval end to end through the example host's HTTP API and its
 * database. Each test has member 1 initiate a request, submits decisions as other members, then
 * checks the records, details and list endpoints. Workflow steps finish in the background after
 * each call returns, so every dependent read polls through BpmHost.Until. All tests of the class
 * share one host and database, so the helpers filter by record id.
 */
using System.Text.Json;
using BelraNo.Bpm.ApprovalSteps;
using BelraNo.Bpm.Data.Entitys;
using BelraNo.Bpm.Data.Enums;
using Microsoft.Extensions.DependencyInjection;
using SqlSugar;
using WorkflowCore.Interface;

namespace BelraNo.Bpm.Tests;

/// <summary>
/// Approval flows (code-defined, on WorkflowCore): the example's flow, where members 2 and 3 approve
/// (in sequence above three days, either one for a day, else both must agree) and member 4 receives a copy.
/// </summary>
public class ApprovalFlowTests(BpmHost host) : IClassFixture<BpmHost>
{
    private IPersistenceProvider Workflows => host.Services.GetRequiredService<IPersistenceProvider>();

    // 成员 1 发起请假审批，返回审批记录（审批人已选定）
    private async Task<ApprovalRecordEntity> Initiate(int days)
    {
        // Highest record id before initiating, so the wait below only matches the new record and
        // not one left by an earlier test. On an empty table FirstAsync gives null, and the
        // fallback 0 lets any record match.
        var last = (await host.Db.Queryable<ApprovalRecordEntity>().OrderBy(it => it.Id, OrderByType.Desc).FirstAsync())?.Id ?? 0;
        await host.Json(1, "leave/initiate-approval", new { flowName = "LeaveApproval", data = new { days, reason = "看病" } });
        // The initiate call returns before the workflow has written anything, so this polls for
        // the first approval detail of a newer record and takes that record's id.
        var detail = await BpmHost.Until(() => host.Db.Queryable<ApprovalDetailRecordEntity>().FirstAsync(it => it.ApprovalRecordId > last), it => it is not null);
        return await Record(detail.ApprovalRecordId);
    }

    private Task<ApprovalRecordEntity> Record(long id) => host.Db.Queryable<ApprovalRecordEntity>().FirstAsync(it => it.Id == id);

    // 等流程开始等待审批事件，再提交（流程只收它等待之后提交的审批）
    private async Task Submit(long member, long approvalId, ApprovalStatusEnum result, string reason = "")
    {
        // The event key is the approval id as text. Passing DateTime.MaxValue as the as-of time
        // takes in every subscription, however it is dated.
        await BpmHost.Until(() => Workflows.GetSubscriptions(SubmitApproverEvent.EventName, approvalId.ToString(), DateTime.MaxValue), subs => subs.Any());
        await host.Json(member, "approval/submit", new { approvalId, result, reason });
    }

    /// <summary>
    /// Polls one approver's detail until it leaves READY, which shows the submission was recorded.
    /// Tests call it before the next submission, so that submission comes only after this one is
    /// stored.
    /// </summary>
    private Task<ApprovalStatusEnum> Decision(long approvalId, long approver) => BpmHost.Until(async () => (await host.Db.Queryable<ApprovalDetailRecordEntity>()
        .FirstAsync(it => it.ApprovalRecordId == approvalId && it.ApproverId == approver)).Status, status => status != ApprovalStatusEnum.READY);

    /// <summary>
    /// Done once the record's overall status is no longer READY.
    /// </summary>
    private Task<ApprovalRecordEntity> Finished(long id) => BpmHost.Until(() => Record(id), it => it.Status != ApprovalStatusEnum.READY);

    /// <summary>
    /// Asks for up to 100 rows of the member's list (list, initiations or recipients) and keeps
    /// only those of this approval, because the shared database holds others.
    /// </summary>
    private async Task<JsonElement[]> Rows(long member, string list, long approvalId) => (await host.Json(member, $"approval/{list}", new { pageSize = 100 }))
        .GetProperty("rows").EnumerateArray().Where(row => row.GetProperty("approvalId").GetInt64() == approvalId).ToArray();

    [Fact]
    public async Task FlowList_ShowsTheExampleFlowWithItsDesc()
    {
        var flows = await host.Json(1, "approval/flows", new { });

        Assert.Contains(flows.EnumerateArray(), f => f.GetProperty("name").GetString() == "LeaveApproval" && f.GetProperty("desc").GetString() == "请假审批");
    }

    [Fact]
    public async Task Initiate_SavesTheForm_AndPassesOnlyAfterBothAndApprovers()
    {
        // Two days is neither above three days nor a single day, so both approvers must agree.
        var record = await Initiate(days: 2);
        Assert.Equal(1, record.InitiatorId);
        // RecId points the record at the saved LeaveDv row, whose days come from the posted form.
        Assert.Equal(2, (await host.Db.Queryable<BelraNo.Bpm.Example.LeaveDv>().FirstAsync(it => it.Id == record.RecId)).Days);

        await Submit(2, record.Id, ApprovalStatusEnum.PASS);
        Assert.Equal(ApprovalStatusEnum.PASS, await Decision(record.Id, 2));
        // Member 2's pass alone leaves the record READY while member 3 is still to decide.
        Assert.Equal(ApprovalStatusEnum.READY, (await Record(record.Id)).Status);
        await Submit(3, record.Id, ApprovalStatusEnum.PASS);

        Assert.Equal(ApprovalStatusEnum.PASS, (await Finished(record.Id)).Status);
        Assert.Equal([4L], (await host.Db.Queryable<ApprovalRecipientRecordEntity>().Where(it => it.ApprovalRecordId == record.Id).ToListAsync()).Select(it => it.RecipientId));
    }

    [Fact]
    public async Task Lists_ShowTheApprovalToItsApproversInitiatorAndRecipients()
    {
        var record = await Initiate(days: 2);
        var waiting = Assert.Single(await Rows(2, "list", record.Id));
        Assert.Equal("请假审批", waiting.GetProperty("approvalFlowDesc").GetString());
        Assert.Equal(2, waiting.GetProperty("receiptRecord").GetProperty("days").GetInt32());

        await Submit(2, record.Id, ApprovalStatusEnum.PASS);
        await Decision(record.Id, 2);
        await Submit(3, record.Id, ApprovalStatusEnum.PASS);
        await Finished(record.Id);

        Assert.Equal((int)ApprovalStatusEnum.PASS, Assert.Single(await Rows(1, "initiations", record.Id)).GetProperty("status").GetInt32());
        // Member 2, an approver, also finds the finished approval in the recipients list, as
        // member 4 does.
        Assert.Single(await Rows(2, "recipients", record.Id));
        Assert.Single(await Rows(4, "recipients", record.Id));
        // Read unfiltered, unlike Rows: exactly one row is expected, and it carries the flow's
        // description.
        var initiators = await host.Json(1, "approval/Initiators", new { });
        Assert.Equal("请假审批", Assert.Single(initiators.GetProperty("rows").EnumerateArray()).GetProperty("approvalFlowDesc").GetString());
    }

    [Fact]
    public async Task Sequence_TheSecondApproverSeesItOnlyAfterTheFirstPassed()
    {
        var record = await Initiate(days: 5);
        // Five days is above three, so the approvers go in sequence and member 3 has nothing to
        // see yet.
        Assert.Empty(await Rows(3, "list", record.Id));

        await Submit(2, record.Id, ApprovalStatusEnum.PASS);
        await Decision(record.Id, 2);

        Assert.Single(await Rows(3, "list", record.Id));
        Assert.Equal(ApprovalStatusEnum.READY, (await Record(record.Id)).Status);
        await Submit(3, record.Id, ApprovalStatusEnum.PASS);
        Assert.Equal(ApprovalStatusEnum.PASS, (await Finished(record.Id)).Status);
    }

    [Fact]
    public async Task Reject_EndsTheApprovalWithTheReason()
    {
        var record = await Initiate(days: 2);

        // With two days both must agree, so one reject by member 3 ends the record and its reason
        // is stored on it.
        await Submit(3, record.Id, ApprovalStatusEnum.REJECT, "人手不够");

        var finished = await Finished(record.Id);
        Assert.Equal(ApprovalStatusEnum.REJECT, finished.Status);
        Assert.Equal("人手不够", finished.Reason);

        // 或签：一人驳回时等另一人
        record = await Initiate(days: 1);
        await Submit(2, record.Id, ApprovalStatusEnum.REJECT);
        // Waits until member 2's reject is recorded; member 3's pass alone then decides the
        // one-day request.
        await Decision(record.Id, 2);
        await Submit(3, record.Id, ApprovalStatusEnum.PASS);
        Assert.Equal(ApprovalStatusEnum.PASS, (await Finished(record.Id)).Status);
    }

    [Fact]
    public async Task Submission_RefusedUnlessFromAnApproverStillWaiting_AndTheApprovalGoesOn()
    {
        var record = await Initiate(days: 2);
        await Submit(2, record.Id, ApprovalStatusEnum.PASS);
        await Decision(record.Id, 2);

        // Member 2 has already decided and member 4 is only a recipient, so both are refused. Call
        // is used because the answer is not a success, and Json would fail on it.
        foreach (var member in new long[] { 2, 4 })
        {
            var refused = await host.Call(member, "approval/submit", new { approvalId = record.Id, result = ApprovalStatusEnum.PASS, reason = "" });
            Assert.Contains("无效的审批行为！", await refused.Content.ReadAsStringAsync());
        }

        await Submit(3, record.Id, ApprovalStatusEnum.PASS);
        Assert.Equal(ApprovalStatusEnum.PASS, (await Finished(record.Id)).Status);
    }
}
