/*
 * Declares the contract for an approval workflow, from starting a request on a process with form
 * data, through finding who may approve a node and advancing nodes, to recording an approver's
 * decision.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BelraNo.Bpm.Data.Bos;
using BelraNo.Bpm.Data.Enums;
using SqlSugar;

namespace BelraNo.Bpm.Services;

/// <summary>
/// Only GetProcesserList takes a database client from the caller, and ProcessNextNode alone is
/// synchronous and returns nothing.
/// </summary>
public interface IWorkFlowService
{
    /// <summary>
    /// 获取节点可审批人列表
    /// </summary>
    Task<List<long>> GetProcesserList(ISqlSugarClient db, long senderId, ProcessNodeOptionsBo options);
    
    /// <summary>
    /// 发起审批
    /// </summary>
    Task<long> Request(long senderId, long processId, object formData);

    /// <summary>
    /// 推进当前节点
    /// </summary>
    void ProcessNextNode(long senderId, long processId, long nodeId, ProcessNodeExecStatusEnum nodeExecStatus, long processApprovalRecordId, long? nodeParentId);

    /// <summary>
    /// 审批
    /// </summary>
    Task Approval(long nodeExecId, long approvalId, ApprovalStatusEnum status, string reason);
}
