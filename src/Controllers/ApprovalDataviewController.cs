/*
 * Abstract generic base controller that adds an initiate-approval endpoint to
 * DataviewApiController<T> for an entity type. The authentication and approval flow services are
 * resolved from SysaLio on each property access rather than injected. The endpoint sends the
 * member id, the flow name and the typed entity data to IApprovalFlowService.Initiate.
 */
using BelraNo.Authorization;
using BelraNo.Database;
using BelraNo.Dataview;
using BelraNo.Ms;
using BelraNo.Bpm.Services;
using Microsoft.AspNetCore.Mvc;
using Vos = BelraNo.Bpm.Data.Vos;

namespace BelraNo.Bpm.Controllers;

/// <summary>
/// 审批扩展类型的数据视图控制器
/// </summary>
/// <typeparam name="T"></typeparam>
public abstract class ApprovalDataviewController<T> : DataviewApiController<T>
    where T : class, IDataEntity, new()
{
    /// <summary>
    /// Resolved through SysaLio on every access, so derived controllers need no constructor
    /// arguments for it.
    /// </summary>
    protected IAuthenticationServiceProvider AuthenticationServiceProvider
    {
        get { return SysaLio.GetRequiredService<IAuthenticationServiceProvider>()!; }
    }

    protected IApprovalFlowService ApprovalFlowService
    {
        get { return SysaLio.GetRequiredService<IApprovalFlowService>()!; }
    }

    /// <summary>
    /// 发起审批
    /// </summary>
    [HttpPost("initiate-approval")]
    public virtual async Task InitiateApproval(
        [FromBody] Vos.InitiateApprovalVo<T> data)
    {
        var authMember = await AuthenticationServiceProvider.GetAuthUser<MsAuthUserIdentity>();
        if (authMember != null)
        {
            // The flow name chooses which registered approval flow starts, and data.Data carries
            // the typed business entity to approve.
            await ApprovalFlowService.Initiate(authMember.Id, data.flowName, data.Data);
        }
        else
        {
            // Without an authenticated member no approval is started, and the request fails with
            // this exception.
            throw new Exception("发起审批的时候数据异常！");
        }
    }
}
