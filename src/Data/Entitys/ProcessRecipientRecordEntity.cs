/*
 * Maps bpm_process_recipient_record, one copy recipient of one node within one process
 * application.
 */
using BelraNo.Database;
using SqlSugar;

namespace BelraNo.Bpm.Data.Entitys;

/// <summary>
/// 流程抄送记录
/// </summary>
[SugarTable("bpm_process_recipient_record")]
public class ProcessRecipientRecordEntity : IDataEntity
{
    [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
    public long Id { get; set; }
    public long ProcessNodeId { get; set; }
    public long ProcessApprovalRecordId { get; set; }
    public long RecipientId { get; set; }
}
