// Stand-in for SqlSugar (the ORM), which no registry serves: the client members that BelraNo.Bpm calls,
// each handing its SQL to linq2db over Microsoft.Data.Sqlite.
using LinqToDB;
using LinqToDB.Data;
using LinqToDB.DataProvider.SQLite;
using System.Linq.Expressions;

namespace SqlSugar;

public interface ISqlSugarClient
{
    SugarAdo Ado { get; }
    SqlSugarUtilities Utilities { get; }
    SugarAdo AsTenant();
    SqlSugarClient CopyNew();
    SugarQueryable<T> Queryable<T>() where T : class;
    SugarQueryable<T> UnionAll<T, T2>(SugarQueryable<T> first, SugarQueryable<T2> second) where T : class, new() where T2 : class;
    QueryMethodInfo QueryableByObject(Type entityType);
    SugarInsertable<T> Insertable<T>(T entity) where T : class;
    SugarInsertable<T> Insertable<T>(List<T> entities) where T : class;
    SugarUpdateable<T> Updateable<T>() where T : class;
}

/// <summary>
/// Shared between threads: each call opens its own connection unless the current async flow holds a transaction.
/// </summary>
public class SqlSugarClient : ISqlSugarClient
{
    private sealed class TranBox { public DataConnection? Db; }

    private readonly string connectionString;
    private readonly DataOptions options;
    private readonly AsyncLocal<TranBox?> tran = new();

    public SqlSugarClient(string connectionString)
    {
        this.connectionString = connectionString;
        options = new DataOptions().UseSQLite(connectionString, SQLiteProvider.Microsoft).UseMappingSchema(SugarMapping.Schema);
        Ado = new SugarAdo(this);
    }

    public SugarAdo Ado { get; }
    public SqlSugarUtilities Utilities { get; } = new();
    public SugarAdo AsTenant() => Ado;
    public SqlSugarClient CopyNew() => new(connectionString);

    public SugarQueryable<T> Queryable<T>() where T : class => new(this, db => db.GetTable<T>());

    /// <summary>
    /// Both row classes carry the same columns: the second is projected into the first.
    /// </summary>
    public SugarQueryable<T> UnionAll<T, T2>(SugarQueryable<T> first, SugarQueryable<T2> second) where T : class, new() where T2 : class
        => new(this, db => first.Build(db).Select(Project<T, T>()).Concat(second.Build(db).Select(Project<T2, T>())));

    public QueryMethodInfo QueryableByObject(Type entityType) => new(this, entityType);
    public SugarInsertable<T> Insertable<T>(T entity) where T : class => new(this, [entity]);
    public SugarInsertable<T> Insertable<T>(List<T> entities) where T : class => new(this, entities);
    public SugarUpdateable<T> Updateable<T>() where T : class => new(this);

    /// <summary>
    /// Runs work on the flow's transaction, or on a connection of its own.
    /// </summary>
    internal TResult Run<TResult>(Func<DataConnection, TResult> work)
    {
        if (tran.Value?.Db is { } tranDb) return work(tranDb);
        using var db = new DataConnection(options);
        return work(db);
    }

    // Microsoft.Data.Sqlite answers synchronously: yield, so that work fired inside a transaction
    // (WorkFlowServiceImpl.ProcessNextNode) waits for its commit instead of blocking it.
    internal Task<TResult> RunAsync<TResult>(Func<DataConnection, TResult> work) => Task.Run(() => Run(work));

    // Not async, so that the caller's flow sees the transaction.
    internal void Begin()
    {
        var db = new DataConnection(options);
        db.BeginTransaction();
        tran.Value = new TranBox { Db = db };
    }

    internal void End(bool commit)
    {
        var box = tran.Value;
        tran.Value = null;
        if (box?.Db is not { } db) return;
        box.Db = null; // flows started inside the transaction stop using it
        if (commit) db.CommitTransaction(); else db.RollbackTransaction();
        db.Dispose();
    }

    private static Expression<Func<TFrom, TTo>> Project<TFrom, TTo>() where TTo : new()
    {
        var row = Expression.Parameter(typeof(TFrom));
        var bindings = typeof(TTo).GetProperties().Where(p => p.CanWrite)
            .Select(p => Expression.Bind(p, Expression.Property(row, typeof(TFrom).GetProperty(p.Name)!)));
        return Expression.Lambda<Func<TFrom, TTo>>(Expression.MemberInit(Expression.New(typeof(TTo)), bindings), row);
    }
}

/// <summary>
/// This stub adds nothing to SqlSugarClient, unlike SqlSugar, where SqlSugarScope is the client
/// meant to be shared between threads.
/// </summary>
public class SqlSugarScope(string connectionString) : SqlSugarClient(connectionString);

public class SugarAdo(SqlSugarClient client)
{
    public Task BeginTranAsync() { client.Begin(); return Task.CompletedTask; }
    public Task CommitTranAsync() { client.End(true); return Task.CompletedTask; }
    public Task RollbackTranAsync() { client.End(false); return Task.CompletedTask; }
    public int ExecuteCommand(string sql) => client.Run(db => db.Execute(sql));
}
