/*
 * Defines the contract for loading processor data through a given database client. Its default
 * method returns a completed task that holds null, so an implementation that does not override it
 * returns no data.
 */
using BelraNo.Bpm.Data.Entitys;
using SqlSugar;

namespace BelraNo.Bpm.Processors
{
    public interface IWorkFlowOperator
    {
        /// <summary>
        /// 获取业务数据
        /// </summary>
        public Task<List<ProcessorItem>?> GetProcessorDataList(ISqlSugarClient dbClient, List<long>? recIds = null)
        {
            return Task.FromResult<List<ProcessorItem>?>(null);
        }
    }
}
