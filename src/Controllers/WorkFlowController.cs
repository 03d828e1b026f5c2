/*
 * Exposes workflow actions under the work-flow/ route for authorized callers: starting an approval
 * request and acting on one approval step. Both actions first resolve the current user through the
 * authentication provider and pass that user's Id to the workflow service along with the request
 * data. When no user is resolved, they throw instead of calling the service, so the service only
 * receives a resolved user Id.
 */
using System.Threading.Tasks;
using BelraNo.Authorization;
using BelraNo.Bpm.Data.Vos;
using BelraNo.Bpm.Services;
using BelraNo.Ms;
using Microsoft.AspNetCore.Mvc;
using SqlSugar;

namespace BelraNo.Bpm.Controllers
{
    /// <summary>
    /// 工作流程控制器（申请、结束等操作）
    /// </summary>
    [BelraNo.Ms.MsAuthorize]
    [Microsoft.AspNetCore.Mvc.ApiDescriptionSettings(Order = 1000)]
    [Microsoft.AspNetCore.Mvc.Route("work-flow/")]
    public class WorkFlowController : Microsoft.AspNetCore.Mvc.ControllerBase
    {
        /// <summary>
        /// 数据库客户端
        /// </summary>
        protected readonly SqlSugar.ISqlSugarClient DbClient;

        /// <summary>
        /// 审批服务
        /// </summary>
        protected readonly BelraNo.Bpm.Services.IWorkFlowService WorkFlowService;

        /// <summary>
        /// 验证服务
        /// </summary>
        protected readonly BelraNo.Authorization.IAuthenticationServiceProvider AuthenticationServiceProvider;

        /// <summary>
        /// 工作流程控制器
        /// </summary>
        public WorkFlowController(
            BelraNo.Authorization.IAuthenticationServiceProvider authenticationServiceProvider,
            BelraNo.Bpm.Services.IWorkFlowService workFlowService,
            SqlSugar.ISqlSugarClient sqlSugarClient
        )
        {
            this.AuthenticationServiceProvider = authenticationServiceProvider;
            this.WorkFlowService = workFlowService;
            this.DbClient = sqlSugarClient;
        }

        /// <summary>
        /// 发起工作流程审批
        /// </summary>
        public virtual async Task<long> Start(BelraNo.Bpm.Data.Vos.StartApprovalVo data)
        {
            // A null result means no authenticated member could be resolved for this request.
            var authMember = await this.AuthenticationServiceProvider
                .GetAuthUser<MsAuthUserIdentity>();
            if (authMember != null)
            {
                // Returns the long produced by the service's Request for this user, process and
                // form data.
                return await this.WorkFlowService.Request(authMember.Id, data.ProcessId, data.Data);
            }
            // Reached only when no user was resolved; a plain Exception is thrown, not an
            // authorization result.
            throw new Exception("发起审批的时候数据异常！");
        }

        /// <summary>
        /// 工作流程审批
        /// </summary>
        public virtual async Task Approval(ApprovalVo data)
        {
            var authMember = await this.AuthenticationServiceProvider
                .GetAuthUser<MsAuthUserIdentity>();
            if (authMember != null)
            {
                // The node execution id, status and reason from the request are passed unchanged;
                // the resolved user's Id is sent as the approver.
                await this.WorkFlowService.Approval(data.NodeExecId, authMember.Id, data.status, data.Reason);
            }
            else
            {
                // Only reached when no user was resolved, so Approval is not called.
                throw new Exception("审批的时候数据异常！");
            }
        }
    }
}
