/*
 * Operator types picked up by the startup scan through [WorkFlowOperator], each under the key in
 * its attribute. The member and role operators read ids and names from the member and role tables,
 * optionally limited to given ids.
 */
using BelraNo.Bpm.Attributes;
using BelraNo.Ms.Data.Entitys;
using SqlSugar;

namespace BelraNo.Bpm.Processors;

/// <summary>
/// 指定成员
/// </summary>
[WorkFlowOperator(Key = "MEMBER", Desc = "指定成员")]
public class MemberWorkFlowOperator : IWorkFlowOperator
{
    public Task<List<ProcessorItem>?> GetProcessorDataList(ISqlSugarClient dbClient, List<long>? recIds = null)
    {
        // With null, recIds?.Count > 0 is false, so WhereIF adds no filter and every member is
        // returned; an empty list does the same. Example: [2, 3] gives only the rows with Id 2 and
        // 3.
        return dbClient.Queryable<MsMemberEntity>()
            .WhereIF(recIds?.Count > 0, it => recIds!.Contains(it.Id))
            .Select(it => new ProcessorItem { Id = it.Id, Name = it.Name })
            .ToListAsync()!;
    }
}

/// <summary>
/// 角色
/// </summary>
[WorkFlowOperator(Key = "ROLE", Desc = "角色")]
public class RoleWorkFlowOperator : IWorkFlowOperator
{
    public Task<List<ProcessorItem>?> GetProcessorDataList(ISqlSugarClient dbClient, List<long>? recIds = null)
    {
        // Filters the role table the same way: null or empty returns every role, and otherwise
        // only the listed ids.
        return dbClient.Queryable<MsRoleEntity>()
            .WhereIF(recIds?.Count > 0, it => recIds!.Contains(it.Id))
            .Select(it => new ProcessorItem { Id = it.Id, Name = it.Name })
            .ToListAsync()!;
    }
}

/// <summary>
/// 发起人自己
/// </summary>
[WorkFlowOperator(Key = "SENDER", Desc = "发起人")]
public class SenderWorkFlowOperator : IWorkFlowOperator
{
}
