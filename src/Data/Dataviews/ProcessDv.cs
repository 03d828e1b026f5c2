/*
 * Shows every column of ProcessEntity, unchanged, as a dataview with the attribute's title.
 */
using BelraNo.Bpm.Data.Entitys;
using BelraNo.Dataview;

namespace BelraNo.Bpm.Data.Dataviews;

[Dataview(Title = "流程")]
public class ProcessDv : ProcessEntity
{
}
