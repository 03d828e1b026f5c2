namespace BelraNo.Bpm.Processors;

/// <summary>
/// 处理人类型（来自 [WorkFlowOperator]）
/// </summary>
public class ProcessorTypeItem
{
    public string Key { get; set; } = string.Empty;
    public string Desc { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
}

/// <summary>
/// 处理人数据（成员、角色等）
/// </summary>
public class ProcessorItem
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
}

/// <summary>
/// 工作节点业务处理上下文
/// </summary>
public class WorkNodeHandlerContext
{
    // 业务数据ID
    public long RecId { get; set; }
}
