// Stand-in for small pieces of the BelraNo framework, which no registry serves: friendly errors, logging,
// DI markers, the paged result, type extensions and the Mvc attributes it declares.
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using Microsoft.Extensions.Logging;

namespace BelraNo.FriendlyException
{
    /// <summary>
    /// An error whose message is meant for the user.
    /// </summary>
    public class AppFriendlyException(string message) : Exception(message);

    public static class Oops
    {
        public static AppFriendlyException Bah(string message) => new(message);
    }
}

namespace BelraNo.Logging
{
    public static class Log
    {
        public static void Error(string message, Exception exception)
            => SysaLio.GetRequiredService<ILoggerFactory>().CreateLogger("BelraNo").LogError(exception, "{Message}", message);
    }
}

namespace BelraNo.DependencyInjection
{
    public interface ISingleton;

    public interface IPrivateDependency;
}

namespace BelraNo.UnifyResult
{
    public class RESTfulResult<T>
    {
        public T Rows { get; set; } = default!;
        public int Total { get; set; }
        public int PageIndex { get; set; }
        public int PageSize { get; set; }
    }
}

namespace BelraNo.Extensions
{
    public record EnumItem<TValue>(string Name, string Label, TValue Value);

    public static class TypeExtensions
    {
        public static bool HasAttribute<T>(this Type type, bool inherit) where T : Attribute => type.IsDefined(typeof(T), inherit);

        public static T? GetTypeAttribute<T>(this Type type, bool inherit) where T : Attribute => type.GetCustomAttribute<T>(inherit);

        /// <summary>
        /// Each value of the enum with its Display name.
        /// </summary>
        public static List<EnumItem<TValue>> GetEnumItemList<TValue>(this Type enumType) => enumType.GetFields(BindingFlags.Public | BindingFlags.Static)
            .Select(field => new EnumItem<TValue>(field.Name, field.GetCustomAttribute<DisplayAttribute>()?.Name ?? field.Name,
                (TValue)Convert.ChangeType(field.GetValue(null)!, typeof(TValue))))
            .ToList();
    }
}

namespace Microsoft.AspNetCore.Mvc
{
    /// <summary>
    /// Actions of the controller (inherited ones included) that are not served.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class NotAllowAccessActionAttribute(params string[] actions) : Attribute
    {
        public string[] Actions { get; } = actions;
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class ApiDescriptionSettingsAttribute : Attribute
    {
        public int Order { get; set; }
    }
}
