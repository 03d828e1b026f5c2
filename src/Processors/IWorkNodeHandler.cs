using System.Threading.Tasks;
using SqlSugar;

namespace BelraNo.Bpm.Processors;

/// <summary>
/// 工作节点业务处理
/// </summary>
public interface IWorkNodeHandler
{
    /// <summary>
    /// 完成业务
    /// </summary>
    Task PassHandler(ISqlSugarClient dbClient, WorkNodeHandlerContext context);

    /// <summary>
    /// 驳回业务
    /// </summary>
    Task RejectHandler(ISqlSugarClient dbClient, WorkNodeHandlerContext context);
}
