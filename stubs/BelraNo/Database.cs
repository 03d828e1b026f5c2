// Stand-in for BelraNo.Database (the framework's data services), which no registry serves.
using LinqToDB;
using Newtonsoft.Json.Linq;
using SqlSugar;

namespace BelraNo.Database;

public interface IDataEntity
{
    long Id { get; set; }
}

public interface IDataServiceProvider<T> where T : class, IDataEntity, new()
{
    /// <summary>
    /// Inserts when Id is 0, else updates the columns that are not null; answers the record's id.
    /// </summary>
    long SaveData(T data);

    List<T> AllList();
}

public class DbDataServiceProvider<T> : IDataServiceProvider<T> where T : class, IDataEntity, new()
{
    private static SqlSugarClient Client => SysaLio.GetRequiredService<SqlSugarClient>();

    public long SaveData(T data) => Client.Run(db =>
    {
        if (data.Id == 0) data.Id = db.InsertWithInt64Identity(data);
        else db.Update(data, (row, column) => column.MemberAccessor.GetValue(row!) is not null);
        return data.Id;
    });

    // the record of an approval list row, called by name through reflection
    public T? GetDetailMainRecId(string recId) => Client.Run(db => db.GetTable<T>().FirstOrDefault(it => it.Id == long.Parse(recId)));

    public List<T> AllList() => Client.Run(db => db.GetTable<T>().ToList());
}

/// <summary>
/// Query conditions, all and-ed: [{"FieldName":"Days","ConditionalType":"GreaterThan","FieldValue":"3"}]
/// </summary>
public class QueryConditionGroup
{
    private readonly JArray conditions = [];

    public static QueryConditionGroup JArrayToQueryConditionGroup(JArray conditions)
    {
        var group = new QueryConditionGroup();
        foreach (var condition in conditions) group.conditions.Add(condition.DeepClone());
        return group;
    }

    public QueryConditionGroup AddWhere(string fieldName, string fieldValue)
    {
        conditions.Add(new JObject { ["FieldName"] = fieldName, ["ConditionalType"] = nameof(ConditionalType.Equal), ["FieldValue"] = fieldValue });
        return this;
    }

    /// <summary>
    /// The conditions on the fields of dvType, in SqlSugar's conditional-model shape.
    /// </summary>
    public JArray ToConditionalJson(Type dvType) => conditions;
}
