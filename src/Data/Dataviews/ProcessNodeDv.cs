/*
 * Dataview titled 流程节点 over the process node entity; it adds no members and backs
 * ProcessNodeController.
 */
using System.ComponentModel.DataAnnotations.Schema;
using BelraNo.Bpm.Data.Entitys;
using BelraNo.Bpm.Data.Enums;
using BelraNo.Dataview;
using BelraNo.Ms.Data.Entitys;
using SqlSugar;

namespace BelraNo.Bpm.Data.Dataviews;

[Dataview(Title = "流程节点")]
public class ProcessNodeDv : ProcessNodeEntity
{
}
