/*
 * Holds the settings stored in a process node's Options, plus the result settings nested under
 * Result. Every property is a plain settable value with no logic, and all but IsExecFunc are
 * nullable, so an absent setting stays null. ProcessController.Create sets only DataFormName, on
 * the sender node.
 */
using System.ComponentModel.DataAnnotations;
using BelraNo.Bpm.Data.Entitys;
using BelraNo.Bpm.Data.Enums;
using BelraNo.Ms.Data.Entitys;
using Newtonsoft.Json.Linq;

namespace BelraNo.Bpm.Data.Bos;

public class ProcessNodeOptionsBo
{
    public string? Type { get; set; }
    public int? HigherUpLevel { get; set; }
    public List<long>? ProcesserList { get; set; }
    public ApprovalMethodEnum? ApprovalMethod { get; set; }
    public DefaultApprovalActionEnum? DefaultAction { get; set; }
    public List<long>? DefaultProcesserList { get; set; }
    public List<string>? NotificationTypes { get; set; }
    public string? Title { get; set; }
    public string? Content { get; set; }
    /// <summary>
    /// Kept as a raw Newtonsoft JArray, so the shape of the conditions is not checked here.
    /// </summary>
    public JArray? Conditions { get; set; }
    public bool? IsDefault { get; set; }
    public string? DataFormName { get; set; }
    public ProcessResultBo? Result { get; set; }
}

public class ProcessResultBo
{
    /// <summary>
    /// Non-nullable, so it reads false when the value is not supplied.
    /// </summary>
    public bool IsExecFunc { get; set; }
    public string? HandlerName { get; set; }
    public string? ModifyDataviewName { get; set; }
    public string? ModifyDataviewFieldName { get; set; }
    public string? ModifyDataviewFieldValue { get; set; }
    public string? RejectModifyDataviewFieldValue { get; set; }
}
