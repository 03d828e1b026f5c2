// Stand-in for SqlSugar's mapping attributes, which no registry serves: linq2db reads them through SugarMapping.
using LinqToDB.Mapping;
using LinqToDB.Metadata;
using Newtonsoft.Json;
using System.Reflection;

namespace SqlSugar;

/// <summary>
/// The entity's table; a class without one of its own uses its base's.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class SugarTable(string tableName) : Attribute
{
    public string TableName { get; } = tableName;
}

[AttributeUsage(AttributeTargets.Property)]
public class SugarColumn : Attribute
{
    public bool IsPrimaryKey { get; set; }
    public bool IsIdentity { get; set; }
    public bool IsJson { get; set; }
    public bool IsIgnore { get; set; }
}

internal class SugarMapping : IMetadataReader
{
    public static readonly MappingSchema Schema = new();

    static SugarMapping() => Schema.AddMetadataReader(new SugarMapping());

    public MappingAttribute[] GetAttributes(Type type) => type.GetCustomAttribute<SugarTable>(true) is { } table
        ? [new TableAttribute(table.TableName) { IsColumnAttributeRequired = false }]
        : [];

    public MappingAttribute[] GetAttributes(Type type, MemberInfo memberInfo) => memberInfo.GetCustomAttribute<SugarColumn>(true) switch
    {
        { IsIgnore: true } => [new NotColumnAttribute()],
        { IsJson: true } => [new ColumnAttribute(), new ValueConverterAttribute
        {
            ValueConverter = (IValueConverter)Activator.CreateInstance(typeof(JsonColumn<>).MakeGenericType(((PropertyInfo)memberInfo).PropertyType))!
        }],
        { } column when column.IsPrimaryKey || column.IsIdentity => [new ColumnAttribute { IsPrimaryKey = column.IsPrimaryKey, IsIdentity = column.IsIdentity }],
        _ => [],
    };

    public MemberInfo[] GetDynamicColumns(Type type) => [];

    public string GetObjectID() => nameof(SugarMapping);

    private class JsonColumn<T>() : ValueConverter<T, string>(
        value => JsonConvert.SerializeObject(value), text => JsonConvert.DeserializeObject<T>(text)!, false);
}
