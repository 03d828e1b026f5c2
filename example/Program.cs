/*
 * Hosts the approval module in a minimal web app. Framework and module services are registered
 * before Build. After Build the framework middleware is added, example tables and seed rows are
 * written, and the module is configured before Run.
 */
using BelraNo;
using BelraNo.Bpm;
using SqlSugar;

// 示例宿主：完成框架的部分并启动审批模块
var builder = WebApplication.CreateBuilder(args);
builder.AddBelraNo();
var bpm = new BpmAppModuleStartup();
bpm.ConfigureServices(builder.Services);

var app = builder.Build();
app.UseBelraNo();
// Each seed row has a fixed Id and uses INSERT OR IGNORE, so running this again on a later start
// skips rows that already exist instead of failing.
SysaLio.GetRequiredService<ISqlSugarClient>().Ado.ExecuteCommand("""
    CREATE TABLE IF NOT EXISTS example_leave (Id INTEGER PRIMARY KEY AUTOINCREMENT, Days INTEGER, Reason TEXT, Status TEXT);
    INSERT OR IGNORE INTO ms_member (Id, Name) VALUES (1, '张三'), (2, '李四'), (3, '王五'), (4, '赵六');
    INSERT OR IGNORE INTO ms_role (Id, Name) VALUES (1, '经理'), (2, '人事');
    INSERT OR IGNORE INTO ms_member_role (Id, RoleId, MemberId) VALUES (1, 1, 2), (2, 1, 3), (3, 2, 4);
    """);
bpm.Configure(app);
app.Run();

public partial class Program;
