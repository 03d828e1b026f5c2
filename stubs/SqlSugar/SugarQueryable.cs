// Stand-in for SqlSugar's queryables, which no registry serves: the query members that BelraNo.Bpm calls,
// built as linq2db queries and run on the client's connection when awaited.
using LinqToDB;
using LinqToDB.Data;
using System.Linq.Expressions;

namespace SqlSugar;

public enum OrderByType { Asc, Desc }

public enum DbLockType { Wait }

public class RefAsync<T>
{
    public T Value { get; set; } = default!;
    public static implicit operator RefAsync<T>(T value) => new() { Value = value };
    public static implicit operator T(RefAsync<T> value) => value.Value;
}

public class SugarQueryable<T>
{
    internal readonly SqlSugarClient Client;
    internal readonly Func<DataConnection, IQueryable<T>> Build;

    internal SugarQueryable(SqlSugarClient client, Func<DataConnection, IQueryable<T>> build)
    {
        Client = client;
        Build = build;
    }

    /// <summary>
    /// Each Where, WhereIF and OrderBy here returns a new queryable and leaves this one unchanged.
    /// SqlSugar's versions add to the same queryable and return it, so in this stub a call whose
    /// result is dropped filters nothing.
    /// </summary>
    private SugarQueryable<T> Then(Func<IQueryable<T>, IQueryable<T>> step) => new(Client, db => step(Build(db)));

    public SugarQueryable<T> Where(Expression<Func<T, bool>> predicate) => Then(q => q.Where(predicate));
    public SugarQueryable<T> WhereIF(bool condition, Expression<Func<T, bool>> predicate) => condition ? Where(predicate) : this;
    public SugarQueryable<T> OrderBy<TKey>(Expression<Func<T, TKey>> key, OrderByType type = OrderByType.Asc)
        => Then(q => type == OrderByType.Desc ? q.OrderByDescending(key) : q.OrderBy(key));

    // SQLite locks the whole database for the write transaction that BeginTranAsync opens.
    public SugarQueryable<T> TranLock(DbLockType lockType) => this;

    public SugarGroupedQueryable<T, TKey> GroupBy<TKey>(Expression<Func<T, TKey>> key) => new(this, key);
    public SugarQueryable<TResult> Select<TResult>(Expression<Func<T, TResult>> selector) => new(Client, db => Build(db).Select(selector));
    public SugarQueryable<T, T2> LeftJoin<T2>(Expression<Func<T, T2, bool>> on) where T2 : class
        => new(Client, db => Build(db).LeftJoin(db.GetTable<T2>(), on, (a, b) => new Joined<T, T2, object, object> { A = a, B = b }));

    public Task<T> FirstAsync() => Client.RunAsync(db => Build(db).FirstOrDefault()!);
    public Task<T> FirstAsync(Expression<Func<T, bool>> predicate) => Where(predicate).FirstAsync();
    // null when nothing matches, an error when several rows do
    public Task<T> SingleAsync() => Client.RunAsync(db => Build(db).SingleOrDefault()!);
    public Task<T> SingleAsync(Expression<Func<T, bool>> predicate) => Where(predicate).SingleAsync();
    public Task<bool> AnyAsync(Expression<Func<T, bool>> predicate) => Client.RunAsync(db => Build(db).Any(predicate));
    public Task<List<T>> ToListAsync() => Client.RunAsync(db => Build(db).ToList());

    /// <summary>
    /// pageIndex counts from 1.
    /// </summary>
    public Task<List<T>> ToPageListAsync(int pageIndex, int pageSize, RefAsync<int> total) => Client.RunAsync(db =>
    {
        total.Value = Build(db).Count();
        return Build(db).Skip((pageIndex - 1) * pageSize).Take(pageSize).ToList();
    });
}

/// <summary>
/// GroupBy(it => new { it.A }) then Select(it => new X { B = it.A }): the select reads the grouped fields.
/// </summary>
public class SugarGroupedQueryable<T, TKey>(SugarQueryable<T> source, Expression<Func<T, TKey>> key)
{
    public SugarQueryable<TResult> Select<TResult>(Expression<Func<T, TResult>> selector)
    {
        var group = Expression.Parameter(typeof(IGrouping<TKey, T>), "g");
        Expression groupKey = Expression.Property(group, "Key");
        var fields = key.Body is NewExpression { Members: not null } fieldsOfKey
            ? fieldsOfKey.Arguments.Select((arg, i) => (((MemberExpression)arg).Member.Name, (Expression)Expression.Property(groupKey, fieldsOfKey.Members[i].Name)))
            : [(((MemberExpression)key.Body).Member.Name, groupKey)];
        var body = new Rewriter(e => e is MemberExpression m && m.Expression == selector.Parameters[0]
            ? fields.FirstOrDefault(f => f.Item1 == m.Member.Name).Item2 : null).Visit(selector.Body)!;
        var groupSelector = Expression.Lambda<Func<IGrouping<TKey, T>, TResult>>(body, group);
        return new(source.Client, db => source.Build(db).GroupBy(key).Select(groupSelector));
    }
}

/// <summary>
/// A row of joined tables; the lambdas (a, b, ...) of the callers read A, B, C, D.
/// </summary>
public class Joined<T1, T2, T3, T4>
{
    public T1 A { get; set; } = default!;
    public T2 B { get; set; } = default!;
    public T3 C { get; set; } = default!;
    public T4 D { get; set; } = default!;
}

public abstract class SugarJoinedQueryable<TRow>(SqlSugarClient client, Func<DataConnection, IQueryable<TRow>> build)
{
    protected readonly SqlSugarClient Client = client;
    private static readonly string[] Slots = ["A", "B", "C", "D"];

    private static Expression<Func<TRow, TResult>> OnRow<TResult>(LambdaExpression lambda)
    {
        var row = Expression.Parameter(typeof(TRow), "row");
        return Expression.Lambda<Func<TRow, TResult>>(ReadSlots(lambda, row, lambda.Parameters.Count), row);
    }

    private static Expression ReadSlots(LambdaExpression lambda, Expression row, int count)
        => new Rewriter(e => e is ParameterExpression p && lambda.Parameters.IndexOf(p) is var i and >= 0 && i < count
            ? Expression.Property(row, Slots[i]) : null).Visit(lambda.Body)!;

    protected Func<DataConnection, IQueryable<TRow>> Filter(LambdaExpression predicate)
        => db => build(db).Where(OnRow<bool>(predicate));

    protected SugarQueryable<TResult> Project<TResult>(LambdaExpression selector)
        => new(Client, db => build(db).Select(OnRow<TResult>(selector)));

    protected Func<DataConnection, IQueryable<TNextRow>> Join<TNext, TNextRow>(LambdaExpression on) where TNext : class
    {
        var row = Expression.Parameter(typeof(TRow), "row");
        var next = on.Parameters[^1];
        var count = on.Parameters.Count - 1;
        var predicate = Expression.Lambda<Func<TRow, TNext, bool>>(ReadSlots(on, row, count), row, next);
        var bindings = Slots.Take(count).Select(slot => Expression.Bind(typeof(TNextRow).GetProperty(slot)!, Expression.Property(row, slot)))
            .Append(Expression.Bind(typeof(TNextRow).GetProperty(Slots[count])!, next));
        var result = Expression.Lambda<Func<TRow, TNext, TNextRow>>(Expression.MemberInit(Expression.New(typeof(TNextRow)), bindings), row, next);
        return db => build(db).LeftJoin(db.GetTable<TNext>(), predicate, result);
    }
}

public class SugarQueryable<T, T2>(SqlSugarClient client, Func<DataConnection, IQueryable<Joined<T, T2, object, object>>> build)
    : SugarJoinedQueryable<Joined<T, T2, object, object>>(client, build)
{
    public SugarQueryable<T, T2> Where(Expression<Func<T, T2, bool>> predicate) => new(Client, Filter(predicate));
    public SugarQueryable<TResult> Select<TResult>(Expression<Func<T, T2, TResult>> selector) => Project<TResult>(selector);
    public SugarQueryable<T, T2, T3> LeftJoin<T3>(Expression<Func<T, T2, T3, bool>> on) where T3 : class
        => new(Client, Join<T3, Joined<T, T2, T3, object>>(on));
    public Task<T> FirstAsync() => Select((a, b) => a).FirstAsync();
}

public class SugarQueryable<T, T2, T3>(SqlSugarClient client, Func<DataConnection, IQueryable<Joined<T, T2, T3, object>>> build)
    : SugarJoinedQueryable<Joined<T, T2, T3, object>>(client, build)
{
    public SugarQueryable<T, T2, T3, T4> LeftJoin<T4>(Expression<Func<T, T2, T3, T4, bool>> on) where T4 : class
        => new(Client, Join<T4, Joined<T, T2, T3, T4>>(on));
}

/// <summary>
/// Joins stop at four tables in this stub, where SqlSugar chains LeftJoin on to more.
/// </summary>
public class SugarQueryable<T, T2, T3, T4>(SqlSugarClient client, Func<DataConnection, IQueryable<Joined<T, T2, T3, T4>>> build)
    : SugarJoinedQueryable<Joined<T, T2, T3, T4>>(client, build)
{
    public SugarQueryable<T, T2, T3, T4> Where(Expression<Func<T, T2, T3, T4, bool>> predicate) => new(Client, Filter(predicate));
    public SugarQueryable<TResult> Select<TResult>(Expression<Func<T, T2, T3, T4, TResult>> selector) => Project<TResult>(selector);
}

/// <summary>
/// Replaces the nodes that map answers for.
/// </summary>
internal class Rewriter(Func<Expression, Expression?> map) : ExpressionVisitor
{
    public override Expression? Visit(Expression? node) => node is not null && map(node) is { } replaced ? replaced : base.Visit(node);
}
