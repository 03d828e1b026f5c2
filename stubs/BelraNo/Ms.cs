// Stand-in for BelraNo.Ms (members, roles and messages), which no registry serves: its tables and the message push.
using SqlSugar;

namespace BelraNo.Ms.Data.Entitys
{
    [SugarTable("ms_member")]
    public class MsMemberEntity
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public long Id { get; set; }
        public string Name { get; set; } = "";
    }

    [SugarTable("ms_role")]
    public class MsRoleEntity
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public long Id { get; set; }
        public string Name { get; set; } = "";
    }

    [SugarTable("ms_member_role")]
    public class MsMemberRoleEntity
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public long Id { get; set; }
        public long RoleId { get; set; }
        public long MemberId { get; set; }
    }

    [SugarTable("ms_message")]
    public class MsMessageEntity
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public long Id { get; set; }
        public long ReceiverId { get; set; }
        public long SenderId { get; set; }
        public string Title { get; set; } = "";
        public string Content { get; set; } = "";
        public string NotificationType { get; set; } = "";
    }

    internal static class MsTables
    {
        public const string Sql = """
            CREATE TABLE IF NOT EXISTS ms_member (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT);
            CREATE TABLE IF NOT EXISTS ms_role (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT);
            CREATE TABLE IF NOT EXISTS ms_member_role (Id INTEGER PRIMARY KEY AUTOINCREMENT, RoleId INTEGER, MemberId INTEGER);
            CREATE TABLE IF NOT EXISTS ms_message (Id INTEGER PRIMARY KEY AUTOINCREMENT, ReceiverId INTEGER, SenderId INTEGER,
                Title TEXT, Content TEXT, NotificationType TEXT);
            """;
    }
}

namespace BelraNo.Ms.Notification
{
    using BelraNo.Ms.Data.Entitys;

    public static class Notify
    {
        /// <summary>
        /// Stores one message per receiver; the notification types are kept on the message.
        /// </summary>
        public static async Task PushMessage(string[] notificationTypes, List<long> receivers, MsMessageEntity message)
        {
            await SysaLio.GetRequiredService<ISqlSugarClient>().Insertable(receivers.Select(receiverId => new MsMessageEntity
            {
                ReceiverId = receiverId,
                SenderId = message.SenderId,
                Title = message.Title,
                Content = message.Content,
                NotificationType = message.NotificationType,
            }).ToList()).ExecuteReturnBigIdentityAsync();
        }
    }
}
