using BelraNo.Bpm.Data.Enums;
using BelraNo.Database;
using SqlSugar;

namespace BelraNo.Bpm.Services
{
    // 审批流服务
    public interface IApprovalFlowService
    {
        // 发起审批
        Task Initiate<T>(long initiatorId, string flowName, T formData) where T : class, IDataEntity, new();

        // 提交审批
        Task SubmitApproval(long approverId, long aprovalId, ApprovalStatusEnum result, string reason);

        // 获得处理人列表
        Task<List<long>> GetProcesserList(ISqlSugarClient db, long senderId, string type,
            List<long> processerList, List<long> defaultMemberList);
    }
}
