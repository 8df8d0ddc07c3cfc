// Stand-in for the SqlSugar ORM (not served by NuGet here): the mapping attributes that the models use.
namespace SqlSugar;

[AttributeUsage(AttributeTargets.Class)]
public class SugarTable : Attribute
{
    public SugarTable(string tableName) => TableName = tableName;

    public string TableName { get; }
}

[AttributeUsage(AttributeTargets.Property)]
public class SugarColumn : Attribute
{
    public bool IsPrimaryKey { get; set; }
    public bool IsIdentity { get; set; }
    public int Length { get; set; }
    public bool IsNullable { get; set; }
    public string? ColumnDataType { get; set; }
    public bool IsIgnore { get; set; }
}
