/*
 * Wires the approval module into the host in two phases. ConfigureServices registers the module's
 * services and WorkflowCore. Configure needs the built app: it runs the embedded schema script and
 * scans the framework's effective types for approval flows and operator types. It registers each
 * flow under its attribute's name and version, then starts the workflow host. The static lists and
 * map hold what the scan found and are rebuilt on each Configure call.
 */
using System.Reflection;
using BelraNo.Bpm.ApprovalSteps;
using BelraNo.Bpm.Attributes;
using BelraNo.Bpm.Processors;
using BelraNo.Bpm.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using SqlSugar;
using WorkflowCore.Interface;
using WorkflowCore.Models;
using WorkflowCore.Services;

namespace BelraNo.Bpm;

/// <summary>
/// 审批流程定义
/// </summary>
public class ApprovalFlowDefine
{
    /// <summary>
    /// The flow's attribute; its Name and Version are what the flow is registered under.
    /// </summary>
    public ApprovalFlowAttribute Attribute { get; set; } = default!;

    // 业务数据（数据表单）类型
    public Type DvType { get; set; } = default!;
}

/// <summary>
/// 审批模块启动：注册服务，建表，查找审批流程与处理人类型，启动 WorkflowCore
/// </summary>
public class BpmAppModuleStartup
{
    // 审批流程
    public static List<ApprovalFlowDefine> InnerApprovalFlowList { get; } = new();

    // 处理人类型
    public static List<ProcessorTypeItem> OperatorTypes { get; } = new();

    // 处理人类型 Key => 处理人
    public static Dictionary<string, IWorkFlowOperator> OperatorMap { get; } = new();

    public void ConfigureServices(IServiceCollection services)
    {
        // ApprovalFlowServiceImpl takes IWorkflowHost and IWorkFlowService in its constructor;
        // AddWorkflow and the line above supply them.
        services.AddSingleton<IWorkFlowService, WorkFlowServiceImpl>();
        services.AddSingleton<IApprovalFlowService, ApprovalFlowServiceImpl>();
        services.AddWorkflow();
    }

    public void Configure(IApplicationBuilder app)
    {
        // If the resource name does not match, GetManifestResourceStream gives null and the
        // StreamReader constructor throws.
        using (var schema = new StreamReader(typeof(BpmAppModuleStartup).Assembly.GetManifestResourceStream("BelraNo.Bpm.Schema.sql")!))
        {
            SysaLio.GetRequiredService<ISqlSugarClient>().Ado.ExecuteCommand(schema.ReadToEnd());
        }

        // Cleared first, so a second Configure call does not list flows or operators twice.
        InnerApprovalFlowList.Clear();
        OperatorTypes.Clear();
        OperatorMap.Clear();
        var registry = SysaLio.GetRequiredService<IWorkflowRegistry>();
        foreach (var type in SysaLio.EffectiveTypes.Where(t => t.IsClass && !t.IsAbstract))
        {
            // 审批流程：[ApprovalFlow] 且实现 IWorkflow<ApprovalContext<T>>
            var flowAttribute = type.GetCustomAttribute<ApprovalFlowAttribute>();
            // Takes the type argument of the first IWorkflow<> the class implements. Example: a
            // class implementing IWorkflow<ApprovalContext<Leave>> yields ApprovalContext<Leave>
            // here, and Leave becomes DvType below.
            var flowData = type.GetInterfaces().FirstOrDefault(it => it.IsGenericType && it.GetGenericTypeDefinition() == typeof(IWorkflow<>))?.GetGenericArguments()[0];
            if (flowAttribute != null && flowData is { IsGenericType: true } && flowData.GetGenericTypeDefinition() == typeof(ApprovalContext<>))
            {
                InnerApprovalFlowList.Add(new ApprovalFlowDefine { Attribute = flowAttribute, DvType = flowData.GetGenericArguments()[0] });
                // RegisterApprovalFlow is generic, so reflection closes it over the data type
                // found above. Activator needs the flow class to have a public parameterless
                // constructor.
                typeof(BpmAppModuleStartup).GetMethod(nameof(RegisterApprovalFlow), BindingFlags.NonPublic | BindingFlags.Static)!
                    .MakeGenericMethod(flowData).Invoke(null, [registry, Activator.CreateInstance(type), flowAttribute]);
            }

            // 处理人类型：[WorkFlowOperator] 且实现 IWorkFlowOperator
            var operatorAttribute = type.GetCustomAttribute<WorkFlowOperatorAttribute>();
            // The flow check and the operator check are independent, so one class can be both.
            if (operatorAttribute != null && typeof(IWorkFlowOperator).IsAssignableFrom(type))
            {
                // The key falls back to the class name. If a later class uses the same key, it
                // replaces the map entry, while OperatorTypes keeps both items.
                var key = operatorAttribute.Key ?? type.Name;
                OperatorTypes.Add(new ProcessorTypeItem { Key = key, Desc = operatorAttribute.Desc, Type = operatorAttribute.Type });
                OperatorMap[key] = (IWorkFlowOperator)Activator.CreateInstance(type)!;
            }
        }

        // Started last, after every flow found above is in the registry.
        SysaLio.GetRequiredService<IWorkflowHost>().Start();
    }

    // 以特性中的名称注册审批流程
    private static void RegisterApprovalFlow<TData>(IWorkflowRegistry registry, IWorkflow<TData> flow, ApprovalFlowAttribute attribute)
        where TData : new()
    {
        // The builder starts with no steps, and flow.Build adds them. Build(name, version) then
        // makes the definition, so StartWorkflow must be given the attribute's name.
        var builder = new WorkflowBuilder<TData>(new List<WorkflowStep>());
        flow.Build(builder);
        registry.RegisterWorkflow(builder.Build(attribute.Name, attribute.Version));
    }
}
