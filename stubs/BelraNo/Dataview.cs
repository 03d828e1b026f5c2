// Stand-in for BelraNo.Dataview (the framework's dataview CRUD), which no registry serves:
// the actions that the module's jobs use, through the IDataServiceProvider<T> from DI.
using BelraNo.Database;
using Microsoft.AspNetCore.Mvc;

namespace BelraNo.Dataview;

[AttributeUsage(AttributeTargets.Class)]
public class DataviewAttribute : Attribute
{
    public string Title { get; set; } = "";
}

public abstract class DataviewApiController<T> : ControllerBase where T : class, IDataEntity, new()
{
    protected IDataServiceProvider<T> DataService => SysaLio.GetRequiredService<IDataServiceProvider<T>>();

    /// <summary>
    /// Saves a record: inserts when Id is 0, else updates the columns that are not null.
    /// </summary>
    public virtual long Add(T data) => DataService.SaveData(data);

    public virtual List<T> AllList() => DataService.AllList();
}
