/*
 * HTTP endpoints over the signed-in member's approvals: the registered flow list, pending and
 * finished items, initiated flows and records, and decision submission. Each list endpoint
 * resolves the current member and runs a paged SqlSugar query that fills a RefAsync total. Each
 * row then goes through ApprovalRecordProcessHandle. That method matches the stored WorkflowMark
 * against flow attribute names in BpmAppModuleStartup.InnerApprovalFlowList, adds the description
 * and loads the business record by reflection. Submissions are handed to IApprovalFlowService.
 */
using BelraNo.Authorization;
using BelraNo.Bpm.Data.Bos;
using BelraNo.Bpm.Data.Dtos;
using BelraNo.Bpm.Data.Entitys;
using BelraNo.Bpm.Data.Enums;
using BelraNo.Bpm.Services;
using BelraNo.Database;
using BelraNo.Ms;
using BelraNo.UnifyResult;
using Mapster;
using Microsoft.AspNetCore.Mvc;
using SqlSugar;
using System.Reflection;
using Vos = BelraNo.Bpm.Data.Vos;

namespace BelraNo.Bpm.Controllers;

/// <summary>
/// 审批API控制器
/// </summary>
[MsAuthorize]
public class ApprovalController : ControllerBase
{
    private readonly IAuthenticationServiceProvider AuthenticationServiceProvider;
    private readonly IApprovalFlowService ApprovalFlowService;
    private readonly ISqlSugarClient DbClient;

    public ApprovalController(
        IAuthenticationServiceProvider AuthenticationServiceProvider,
        IApprovalFlowService ApprovalFlowService,
        ISqlSugarClient DbClient)
    {
        this.AuthenticationServiceProvider = AuthenticationServiceProvider;
        this.ApprovalFlowService = ApprovalFlowService;
        this.DbClient = DbClient;
    }

    /// <summary>
    /// 审批流程列表
    /// </summary>
    [HttpPost("flows")]
    public virtual List<dynamic> FlowList()
    {
        // Returns only the attribute display fields, as anonymous objects typed dynamic, in the
        // order the flows appear in the registered list.
        return BpmAppModuleStartup.InnerApprovalFlowList.Select(item => new
        {
            item.Attribute.Name,
            item.Attribute.Desc,
            item.Attribute.IconName,
            item.Attribute.IconColor
        }).ToList<dynamic>();
    }

    /// <summary>
    /// Enriches one row in place and returns it as an already completed task. The Task.WhenAll
    /// calls below therefore process items one after another with no real concurrency.
    /// </summary>
    private static Task<ApprovalRecordDto> ApprovalRecordProcessHandle(
        ApprovalRecordDto item,
        string receiptRecordRecId)
    {
        // The lookup compares the flow name with the row's WorkflowMark. With no match, the row
        // comes back without a description or receipt record.
        var define = BpmAppModuleStartup.InnerApprovalFlowList.Find(a => a.Attribute.Name == item.ApprovalFlowName);
        if (define != null)
        {
            item.ApprovalFlowDesc = define.Attribute.Desc;
            // The callers here pass RecId.ToString(), which is never empty, so this branch runs
            // whenever a flow definition matches.
            if (!string.IsNullOrEmpty(receiptRecordRecId))
            {
                //反射获取回执单
                Type dvHandlerType = typeof(DbDataServiceProvider<>).MakeGenericType(define.DvType);
                // Builds a DbDataServiceProvider closed over the flow's DvType. For a DvType of X
                // this creates DbDataServiceProvider<X> through its parameterless constructor.
                object dvHandlerObj = Activator.CreateInstance(dvHandlerType);
                // Looks up a public instance GetDetailMainRecId that takes exactly one string
                // parameter. If no such overload exists the result is null and ReceiptRecord stays
                // unset.
                MethodInfo dvGetDetailMethod = dvHandlerType.GetMethod(
                    "GetDetailMainRecId",
                    BindingFlags.Public | BindingFlags.Instance,
                    null,
                    new Type[] { typeof(string) },
                    null
                );
                if (dvGetDetailMethod != null)
                {
                    try
                    {
                        // Invoke wraps any exception thrown inside the target, and the catch below
                        // discards it. ReceiptRecord then keeps its previous value.
                        item.ReceiptRecord = dvGetDetailMethod.Invoke(dvHandlerObj, new object[] { receiptRecordRecId });
                    }
                    catch
                    {
                        //一般是回执单丢失了
                    }
                }
            }
        }
        return Task.FromResult(item);
    }

    /// <summary>
    /// 我的审批列表
    /// </summary>
    [HttpPost("list")]
    public virtual async Task<RESTfulResult<List<ApprovalRecordDto>>> List(
        [FromBody] Vos.QueryApprovalRecordVo query)
    {
        var authMember = await AuthenticationServiceProvider.GetAuthUser<MsAuthUserIdentity>();
        // ToPageListAsync writes the total row count of the whole filtered query into this
        // RefAsync, not only the rows on the current page.
        RefAsync<int> RefAsyncTotalCount = 0;
        // Pending queue entries assigned to the current member.
        var wait4mes = DbClient.Queryable<WaitApprovalExecRecordEntity>()
            .Where(a => a.HandlerId == authMember!.Id);
        if (!string.IsNullOrWhiteSpace(query.startDateTime))
        {
            // The date filter is a substring test on CreatedTime converted to text. Which values
            // match depends on the text form that SqlSugar's database provider produces for the
            // column.
            wait4mes = wait4mes.Where(a => a.CreatedTime.ToString().Contains(query.startDateTime));
        }
        // Finished queue entries for the same member, with the same optional date filter.
        var finish4mes = DbClient.Queryable<FinishApprovalExecRecordEntity>()
            .Where(a => a.HandlerId == authMember!.Id);
        if (!string.IsNullOrWhiteSpace(query.startDateTime))
        {
            finish4mes = finish4mes.Where(a => a.CreatedTime.ToString().Contains(query.startDateTime));
        }
        // Pending and finished entries are combined and sorted newest first. The combined rows are
        // left-joined to the main approval record, and only then is the paging applied. The
        // current handler comes from the queue entry, while status and reason come from the main
        // record.
        var list = await DbClient.UnionAll(wait4mes, finish4mes)
            .OrderBy(a => a.CreatedTime, OrderByType.Desc)
            .LeftJoin<ApprovalRecordEntity>((a, info) => a.ApprovalRecordId == info.Id)
            .Select((a, info) => new ApprovalRecordDto
            {
                ApprovalId = info.Id,
                InitiatorId = info.InitiatorId,
                ApprovalFlowName = info.WorkflowMark,
                WorkflowId = info.WorkflowId,
                RecId = (long)info.RecId!,
                SubmitDate = a.CreatedTime,
                Status = info.Status,
                Reason = info.Reason,
                CurrentHandlerId = a.HandlerId
            })
            .ToPageListAsync(query.PageIndex, query.PageSize, RefAsyncTotalCount);

        // Enriches every row on the page with the flow description and the receipt record.
        var handleResult = await Task.WhenAll(list.Select(item =>
            ApprovalRecordProcessHandle(item, item.RecId.ToString())).ToList());

        // Total is taken from the RefAsync filled during paging, so clients can work out the page
        // count from Total and PageSize.
        return new RESTfulResult<List<ApprovalRecordDto>>
        {
            Rows = handleResult.ToList(),
            Total = RefAsyncTotalCount,
            PageIndex = query.PageIndex,
            PageSize = query.PageSize
        };
    }

    /// <summary>
    /// 我已发起的审批的发起人列表
    /// </summary>
    [HttpPost("Initiators")]
    public virtual async Task<RESTfulResult<List<InitiatorDto>>> InitiatorList(
        [FromBody] Vos.QueryApprovalRecordVo query)
    {
        // Lists the distinct flows the member has initiated, not individual approvals.
        var authMember = await AuthenticationServiceProvider.GetAuthUser<MsAuthUserIdentity>();
        RefAsync<int> RefAsyncTotalCount = 0;
        // Grouping by WorkflowMark yields one row per flow, so both the page and the total count
        // groups rather than approval records.
        var list = await DbClient.Queryable<ApprovalRecordEntity>()
            .Where(item => item.InitiatorId == authMember!.Id)
            .GroupBy(item => new
            {
                item.WorkflowMark
            })
            .Select(item => new InitiatorDto
            {
                ApprovalFlowName = item.WorkflowMark,
            })
            .ToPageListAsync(query.PageIndex, query.PageSize, RefAsyncTotalCount);
        // Descriptions are filled in memory after paging; a flow with no registered definition
        // keeps an empty description.
        var handleResult = list.Select(item =>
        {
            var define = BpmAppModuleStartup.InnerApprovalFlowList
                .Find(row => row.Attribute.Name == item.ApprovalFlowName);
            if (define != null)
            {
                item.ApprovalFlowDesc = define.Attribute.Desc;
            }
            return item;
        }).ToList();
        return new RESTfulResult<List<InitiatorDto>>
        {
            Rows = handleResult.ToList(),
            Total = RefAsyncTotalCount,
            PageIndex = query.PageIndex,
            PageSize = query.PageSize
        };
    }

    /// <summary>
    /// 我已发起的审批列表
    /// </summary>
    /// <param name="query"></param>
    /// <returns></returns>
    [HttpPost("initiations")]
    public virtual async Task<RESTfulResult<List<ApprovalRecordDto>>> InitiationList(
        [FromBody] Vos.QueryApprovalRecordVo query)
    {
        // Lists every approval record the member initiated. SubmitDate here is the main record's
        // creation time, and no handler is set.
        var authMember = await AuthenticationServiceProvider.GetAuthUser<MsAuthUserIdentity>();
        RefAsync<int> RefAsyncTotalCount = 0;
        // No ordering is given, so the database decides the row order within each page.
        var list = await DbClient.Queryable<ApprovalRecordEntity>()
            .Where(item => item.InitiatorId == authMember!.Id)
            .Select(item => new ApprovalRecordDto
            {
                ApprovalId = item.Id,
                SubmitDate = item.CreatedTime,
                ApprovalFlowName = item.WorkflowMark,
                WorkflowId = item.WorkflowId,
                RecId = (long)item.RecId!,
                Status = item.Status,
                Reason = item.Reason,
            })
            .ToPageListAsync(query.PageIndex, query.PageSize, RefAsyncTotalCount);
        var handleResult = await Task.WhenAll(list.Select(item => 
            ApprovalRecordProcessHandle(item, item.RecId.ToString())).ToList());
        return new RESTfulResult<List<ApprovalRecordDto>>
        {
            Rows = handleResult.ToList(),
            Total = RefAsyncTotalCount,
            PageIndex = query.PageIndex,
            PageSize = query.PageSize
        };
    }

    /// <summary>
    /// 我已完结的审批列表
    /// </summary>
    /// <param name="query"></param>
    /// <returns></returns>
    [HttpPost("recipients")]
    public virtual async Task<RESTfulResult<List<ApprovalRecordDto>>> RecipientList(
        [FromBody] Vos.QueryApprovalRecordVo query)
    {
        // Lists approvals the member has already handled, taken from the finished queue only.
        var authMember = await AuthenticationServiceProvider.GetAuthUser<MsAuthUserIdentity>();
        RefAsync<int> RefAsyncTotalCount = 0;
        // The left join on ApprovalRecordId brings in flow, status and reason. SubmitDate is the
        // time the finished entry was created.
        var list = await DbClient.Queryable<FinishApprovalExecRecordEntity>()
            .Where(item => item.HandlerId == authMember!.Id)
            .LeftJoin<ApprovalRecordEntity>((a, info) => a.ApprovalRecordId == info.Id)
            .Select((a, info) => new ApprovalRecordDto
            {
                ApprovalId = info.Id,
                CurrentHandlerId = a.HandlerId,
                SubmitDate = a.CreatedTime,
                ApprovalFlowName = info.WorkflowMark,
                WorkflowId = info.WorkflowId,
                RecId = (long)info.RecId!,
                Status = info.Status,
                Reason = info.Reason
            })
            .ToPageListAsync(query.PageIndex, query.PageSize, RefAsyncTotalCount);
        var handleResult = await Task.WhenAll(list.Select(item => 
            ApprovalRecordProcessHandle(item, item.RecId.ToString())).ToList());
        return new RESTfulResult<List<ApprovalRecordDto>>
        {
            Rows = handleResult.ToList(),
            Total = RefAsyncTotalCount,
            PageIndex = query.PageIndex,
            PageSize = query.PageSize
        };
    }

    /// <summary>
    /// 提交审批结果
    /// </summary>
    /// <param name="data"></param>
    [HttpPost("submit")]
    public virtual async Task Submit([FromBody] Vos.SubmitApprovalVo data)
    {
        // Submitting requires a resolved member; that member's id is recorded as the approver.
        var authMember = await AuthenticationServiceProvider.GetAuthUser<MsAuthUserIdentity>();
        if (authMember != null)
        {
            // Forwards the approval id, the result and the reason unchanged; validation and
            // workflow progression happen in the service.
            await ApprovalFlowService.SubmitApproval(authMember.Id, data.ApprovalId, data.Result, data.Reason);
        }
        else
        {
            // A missing member raises a generic exception instead of submitting anonymously.
            throw new Exception("提交审批的时候数据异常！");
        }
    }
}
