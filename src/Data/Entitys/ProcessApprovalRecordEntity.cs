/*
 * Maps bpm_process_approval_record, one application made against a process. It holds the process
 * id, the optional business record id and its data form name, the sender, a status and a memo.
 */
using BelraNo.Bpm.Data.Enums;
using SqlSugar;

namespace BelraNo.Bpm.Data.Entitys;

/// <summary>
/// 流程申请记录
/// </summary>
[SugarTable("bpm_process_approval_record")]
public class ProcessApprovalRecordEntity
{
    [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
    public long Id { get; set; }
    public long ProcessId { get; set; }

    // 业务数据ID
    public long? RecId { get; set; }
    public string? DataFormName { get; set; }
    public long SenderId { get; set; }
    public ApprovalStatusEnum Status { get; set; }
    public string? Memo { get; set; }
}
