-- 审批模块的表与视图（SQLite），模块启动时执行
CREATE TABLE IF NOT EXISTS bpm_process (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT, "Desc" TEXT, GroupId INTEGER,
    AllowRepeatedLaunch INTEGER, IconName TEXT, Memo TEXT, StartNodeId INTEGER);
CREATE TABLE IF NOT EXISTS bpm_process_node (Id INTEGER PRIMARY KEY AUTOINCREMENT, ProcessId INTEGER, PrevNodeId INTEGER,
    ParentNodeId INTEGER, "Desc" TEXT, Type INTEGER, Options TEXT, SortNo INTEGER);
CREATE TABLE IF NOT EXISTS bpm_process_approval_record (Id INTEGER PRIMARY KEY AUTOINCREMENT, ProcessId INTEGER, RecId INTEGER,
    DataFormName TEXT, SenderId INTEGER, Status INTEGER, Memo TEXT);
CREATE TABLE IF NOT EXISTS bpm_process_node_exec_record (Id INTEGER PRIMARY KEY AUTOINCREMENT, ProcessNodeId INTEGER,
    ProcessApprovalRecordId INTEGER, Status INTEGER, "Desc" TEXT);
CREATE TABLE IF NOT EXISTS bpm_process_node_approval_record (Id INTEGER PRIMARY KEY AUTOINCREMENT, ProcessNodeExecRecordId INTEGER,
    ApprovalId INTEGER, Status INTEGER, Reason TEXT);
CREATE TABLE IF NOT EXISTS bpm_process_recipient_record (Id INTEGER PRIMARY KEY AUTOINCREMENT, ProcessNodeId INTEGER,
    ProcessApprovalRecordId INTEGER, RecipientId INTEGER);

CREATE TABLE IF NOT EXISTS bpm_approval_record (Id INTEGER PRIMARY KEY AUTOINCREMENT, WorkflowMark TEXT, WorkflowId TEXT,
    RecId INTEGER, InitiatorId INTEGER, Status INTEGER, Reason TEXT, CreatedTime TEXT);
CREATE TABLE IF NOT EXISTS bpm_approval_step_exec_record (Id INTEGER PRIMARY KEY AUTOINCREMENT, ApprovalRecordId INTEGER,
    WorkflowMark TEXT, WorkflowId TEXT, Type INTEGER, "Desc" TEXT);
CREATE TABLE IF NOT EXISTS bpm_approval_detail_record (Id INTEGER PRIMARY KEY AUTOINCREMENT, ApprovalRecordId INTEGER,
    ApprovalStepExecRecordId INTEGER, ApproverId INTEGER, Status INTEGER, Reason TEXT, IsWaitQueue INTEGER, CreatedTime TEXT);
CREATE TABLE IF NOT EXISTS bpm_approval_recipient_record (Id INTEGER PRIMARY KEY AUTOINCREMENT, ApprovalRecordId INTEGER,
    ApprovalStepExecRecordId INTEGER, RecipientId INTEGER, CreatedTime TEXT);

-- 待我审批：仍待审批（READY）且未排队的审批明细
CREATE VIEW IF NOT EXISTS WaitApprovalExecRecordEntity AS
    SELECT ApprovalRecordId, ApproverId AS HandlerId, CreatedTime FROM bpm_approval_detail_record
    WHERE Status = 0 AND IsWaitQueue = 0;

-- 我已处理：已审批的审批明细，以及抄送给我的记录
CREATE VIEW IF NOT EXISTS FinishApprovalExecRecordEntity AS
    SELECT ApprovalRecordId, ApproverId AS HandlerId, CreatedTime FROM bpm_approval_detail_record WHERE Status <> 0
    UNION ALL
    SELECT ApprovalRecordId, RecipientId AS HandlerId, CreatedTime FROM bpm_approval_recipient_record;
