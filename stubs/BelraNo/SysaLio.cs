// Stand-in for the BelraNo framework's service locator, which no registry serves.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using SqlSugar;

namespace BelraNo;

public static class SysaLio
{
    /// <summary>
    /// Set by UseBelraNo.
    /// </summary>
    public static IServiceProvider ServiceProvider { get; internal set; } = default!;

    /// <summary>
    /// The application's own types: the host's and those of its BelraNo modules.
    /// </summary>
    public static IReadOnlyList<Type> EffectiveTypes { get; internal set; } = [];

    public static T GetRequiredService<T>() where T : notnull => ServiceProvider.GetRequiredService<T>();
    public static object? GetService(Type type) => ServiceProvider.GetService(type);
    public static T GetOptions<T>() where T : class => ServiceProvider.GetRequiredService<IOptions<T>>().Value;
}

public static class InsertableExtensions
{
    /// <summary>
    /// Inserts the row (or every row of a list) and answers the new identity.
    /// </summary>
    public static Task<long> AutoExecuteReturnRecIdAsync<T>(this SugarInsertable<T> insertable) where T : class
        => insertable.ExecuteReturnBigIdentityAsync();
}
