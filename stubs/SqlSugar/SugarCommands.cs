// Stand-in for SqlSugar's insert, update and conditional-model members, which no registry serves,
// run through linq2db.
using LinqToDB;
using Newtonsoft.Json;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;

namespace SqlSugar;

public class SugarInsertable<T>(SqlSugarClient client, List<T> rows) where T : class
{
    /// <summary>
    /// Inserts every row; answers the identity of the last one.
    /// </summary>
    public Task<long> ExecuteReturnBigIdentityAsync() => client.RunAsync(db =>
    {
        long id = 0;
        foreach (var row in rows) id = db.InsertWithInt64Identity(row);
        return id;
    });
}

public class SugarUpdateable<T>(SqlSugarClient client) where T : class
{
    private readonly List<MemberAssignment> sets = [];
    private readonly List<Expression<Func<T, bool>>> wheres = [];

    /// <summary>
    /// it => it.Column == value
    /// </summary>
    public SugarUpdateable<T> SetColumns(Expression<Func<T, bool>> assignment)
    {
        // In this stub only a single it.Column == value body is accepted, and any other shape
        // throws on these casts. SqlSugar's SetColumns also takes member-init forms such as it =>
        // new T { ... }.
        var equal = (BinaryExpression)assignment.Body;
        var column = (PropertyInfo)((MemberExpression)StripConvert(equal.Left)).Member;
        var value = StripConvert(equal.Right);
        sets.Add(Expression.Bind(column, value.Type == column.PropertyType ? value : Expression.Convert(value, column.PropertyType)));
        return this;
    }

    public SugarUpdateable<T> Where(Expression<Func<T, bool>> predicate)
    {
        wheres.Add(predicate);
        return this;
    }

    public Task<int> ExecuteCommandAsync()
    {
        var setter = Expression.Lambda<Func<T, T>>(Expression.MemberInit(Expression.New(typeof(T)), sets), Expression.Parameter(typeof(T)));
        return client.RunAsync(db => wheres.Aggregate((IQueryable<T>)db.GetTable<T>(), (q, w) => q.Where(w)).Update(setter));
    }

    private static Expression StripConvert(Expression e) => e is UnaryExpression { NodeType: ExpressionType.Convert } u ? u.Operand : e;
}

/// <summary>
/// Only seven of SqlSugar's condition kinds exist here; kinds such as In or NotIn are missing from
/// this stub.
/// </summary>
public enum ConditionalType { Equal, NoEqual, GreaterThan, GreaterThanOrEqual, LessThan, LessThanOrEqual, Like }

public class ConditionalModel
{
    public string FieldName { get; set; } = "";
    public ConditionalType ConditionalType { get; set; }
    public string FieldValue { get; set; } = "";
}

public class SqlSugarUtilities
{
    /// <summary>
    /// [{"FieldName":"Days","ConditionalType":"GreaterThan","FieldValue":"3"}]
    /// </summary>
    public List<ConditionalModel> JsonToConditionalModels(string json) => JsonConvert.DeserializeObject<List<ConditionalModel>>(json) ?? [];
}

/// <summary>
/// A query on a table known by its type at run time; its conditions are and-ed.
/// </summary>
public class QueryMethodInfo(SqlSugarClient client, Type entityType)
{
    private readonly List<ConditionalModel> conditions = [];

    public QueryMethodInfo Where(List<ConditionalModel> conditionalModels)
    {
        conditions.AddRange(conditionalModels);
        return this;
    }

    public bool Any() => (bool)typeof(QueryMethodInfo).GetMethod(nameof(AnyOf), BindingFlags.NonPublic | BindingFlags.Instance)!
        .MakeGenericMethod(entityType).Invoke(this, null)!;

    private bool AnyOf<T>() where T : class
    {
        var row = Expression.Parameter(typeof(T), "it");
        Expression body = Expression.Constant(true);
        foreach (var condition in conditions)
        {
            var field = Expression.Property(row, condition.FieldName);
            var type = Nullable.GetUnderlyingType(field.Type) ?? field.Type;
            var value = Expression.Constant(type.IsEnum ? Enum.Parse(type, condition.FieldValue)
                : Convert.ChangeType(condition.FieldValue, type, CultureInfo.InvariantCulture), field.Type);
            body = Expression.AndAlso(body, condition.ConditionalType switch
            {
                ConditionalType.NoEqual => Expression.NotEqual(field, value),
                ConditionalType.GreaterThan => Expression.GreaterThan(field, value),
                ConditionalType.GreaterThanOrEqual => Expression.GreaterThanOrEqual(field, value),
                ConditionalType.LessThan => Expression.LessThan(field, value),
                ConditionalType.LessThanOrEqual => Expression.LessThanOrEqual(field, value),
                ConditionalType.Like => Expression.Call(field, typeof(string).GetMethod(nameof(string.Contains), [typeof(string)])!, value),
                _ => Expression.Equal(field, value),
            });
        }
        return client.Run(db => db.GetTable<T>().Any(Expression.Lambda<Func<T, bool>>(body, row)));
    }
}
