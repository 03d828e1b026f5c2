// Stand-in for the BelraNo framework's host part, which no registry serves: the registration call,
// its routes, sign-in, dataview services, SqlSugar client, JSON and friendly-error behaviour.
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using BelraNo.Authorization;
using BelraNo.Database;
using BelraNo.Ms.Data.Entitys;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using SqlSugar;

namespace BelraNo;

public static class BelraNoApp
{
    /// <summary>
    /// The framework's services for the application and its BelraNo modules; the SQLite database is
    /// the connection string "Default".
    /// </summary>
    public static WebApplicationBuilder AddBelraNo(this WebApplicationBuilder builder)
    {
        var application = Assembly.Load(builder.Environment.ApplicationName);
        var modules = application.GetReferencedAssemblies().Where(name => name.Name!.StartsWith("BelraNo.")).Select(Assembly.Load).ToList();
        SysaLio.EffectiveTypes = modules.Prepend(application).SelectMany(assembly => assembly.GetTypes()).ToList();

        var db = new SqlSugarScope(builder.Configuration.GetConnectionString("Default")!);
        db.Ado.ExecuteCommand(MsTables.Sql);
        builder.Services.AddSingleton(db).AddSingleton<SqlSugarClient>(db).AddSingleton<ISqlSugarClient>(db);
        builder.Services.AddHttpContextAccessor();
        builder.Services.AddSingleton<IAuthenticationServiceProvider, HeaderAuthenticationServiceProvider>();
        builder.Services.AddSingleton(typeof(IDataServiceProvider<>), typeof(DbDataServiceProvider<>));
        var mvc = builder.Services.AddControllers(options =>
        {
            options.Conventions.Add(new RouteConvention());
            options.Filters.Add(new FriendlyExceptionFilter());
        }).AddJsonOptions(options => options.JsonSerializerOptions.Converters.Add(new JArrayConverter()));
        foreach (var module in modules.Where(m => mvc.PartManager.ApplicationParts.All(part => part.Name != m.GetName().Name)))
            mvc.AddApplicationPart(module);
        return builder;
    }

    public static WebApplication UseBelraNo(this WebApplication app)
    {
        SysaLio.ServiceProvider = app.Services;
        app.MapControllers();
        return app;
    }

    /// <summary>
    /// A controller without a route of its own is served under its name in kebab case, an action without
    /// a template is POST at its name in kebab case, complex parameters come from the JSON body, and the
    /// actions named in [NotAllowAccessAction] are not served.
    /// </summary>
    private class RouteConvention : IApplicationModelConvention
    {
        public void Apply(ApplicationModel application)
        {
            foreach (var controller in application.Controllers)
            {
                var hidden = controller.ControllerType.GetCustomAttribute<NotAllowAccessActionAttribute>()?.Actions ?? [];
                foreach (var action in controller.Actions.Where(a => hidden.Contains(a.ActionName)).ToList())
                    controller.Actions.Remove(action);
                foreach (var selector in controller.Selectors.Where(s => s.AttributeRouteModel is null))
                    selector.AttributeRouteModel = new AttributeRouteModel(new RouteAttribute(Kebab(controller.ControllerName)));
                foreach (var action in controller.Actions)
                {
                    foreach (var selector in action.Selectors.Where(s => s.AttributeRouteModel is null))
                    {
                        selector.AttributeRouteModel = new AttributeRouteModel(new RouteAttribute(Kebab(action.ActionName)));
                        if (!selector.ActionConstraints.OfType<HttpMethodActionConstraint>().Any())
                            selector.ActionConstraints.Add(new HttpMethodActionConstraint(["POST"]));
                    }
                    foreach (var parameter in action.Parameters.Where(p => p.BindingInfo?.BindingSource is null && IsComplex(p.ParameterType)))
                        parameter.BindingInfo = BindingInfo.GetBindingInfo([new FromBodyAttribute()]);
                }
            }
        }

        private static string Kebab(string name) => Regex.Replace(name, "(?<!^)([A-Z])", "-$1").ToLowerInvariant();

        private static bool IsComplex(Type type) => !(type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)
            || Nullable.GetUnderlyingType(type) is not null);
    }

    /// <summary>
    /// An action's exception answers with its message.
    /// </summary>
    private class FriendlyExceptionFilter : IExceptionFilter
    {
        public void OnException(ExceptionContext context)
        {
            context.Result = new ContentResult { Content = context.Exception.Message, StatusCode = StatusCodes.Status500InternalServerError };
            context.ExceptionHandled = true;
        }
    }

    private class JArrayConverter : JsonConverter<JArray>
    {
        public override JArray Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => JArray.Parse(JsonDocument.ParseValue(ref reader).RootElement.GetRawText());

        public override void Write(Utf8JsonWriter writer, JArray value, JsonSerializerOptions options)
            => writer.WriteRawValue(value.ToString(Newtonsoft.Json.Formatting.None));
    }
}
