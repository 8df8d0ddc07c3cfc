// Stand-in for the SqlSugar ORM (not served by NuGet here). It holds only the members that this
// project calls and does the real work on MariaDB through MySqlConnector and Dapper: tables and
// columns come from the SugarTable/SugarColumn attributes, every value goes as a parameter, and a
// Where or OrderBy is evaluated on the loaded rows.
using System.Linq.Expressions;
using System.Reflection;
using Dapper;
using MySqlConnector;

namespace SqlSugar;

public class ConnectionConfig
{
    public string ConnectionString { get; set; } = string.Empty;
}

public class DbColumnInfo
{
    public string DbColumnName { get; set; } = string.Empty;
}

public interface ISqlSugarClient : IDisposable
{
    ConnectionConfig CurrentConnectionConfig { get; }
    SugarQueryable<T> Queryable<T>() where T : class, new();
    SugarInsertable<T> Insertable<T>(T entity) where T : class, new();
    SugarUpdateable<T> Updateable<T>(T entity) where T : class, new();
    SugarDeleteable<T> Deleteable<T>() where T : class, new();
}

public class SqlSugarClient : ISqlSugarClient
{
    public SqlSugarClient(ConnectionConfig config)
    {
        CurrentConnectionConfig = config;
        DbMaintenance = new DbMaintenanceProvider(this);
        CodeFirst = new CodeFirstProvider(this);
        Ado = new AdoProvider(this);
    }

    public ConnectionConfig CurrentConnectionConfig { get; }
    public DbMaintenanceProvider DbMaintenance { get; }
    public CodeFirstProvider CodeFirst { get; }
    public AdoProvider Ado { get; }

    internal MySqlConnection Open()
    {
        var connection = new MySqlConnection(CurrentConnectionConfig.ConnectionString);
        connection.Open();
        return connection;
    }

    public SugarQueryable<T> Queryable<T>() where T : class, new() => new(this);
    public SugarInsertable<T> Insertable<T>(T entity) where T : class, new() => new(this, entity);
    public SugarUpdateable<T> Updateable<T>(T entity) where T : class, new() => new(this, entity);
    public SugarDeleteable<T> Deleteable<T>() where T : class, new() => new(this);

    // Every call opens and closes its own connection, so there is nothing to release here.
    public void Dispose() { }
}

/// <summary>
/// Table name and stored columns of an entity type, read from its attributes.
/// </summary>
internal class EntityInfo
{
    public string Table { get; }
    public List<(PropertyInfo Property, SugarColumn? Column)> Columns { get; }
    public PropertyInfo Key { get; }

    private EntityInfo(Type type)
    {
        Table = type.GetCustomAttribute<SugarTable>()?.TableName ?? type.Name;
        Columns = type.GetProperties()
            .Select(p => (Property: p, Column: p.GetCustomAttribute<SugarColumn>()))
            .Where(c => c.Column?.IsIgnore != true)
            .ToList();
        Key = Columns.First(c => c.Column?.IsPrimaryKey == true).Property;
    }

    public static EntityInfo Of(Type type) => new(type);

    public IEnumerable<string> ValueColumns(bool withIdentity) =>
        Columns.Where(c => withIdentity || c.Column?.IsIdentity != true).Select(c => c.Property.Name);

    public string ColumnDefinition((PropertyInfo Property, SugarColumn? Column) c)
    {
        var type = Nullable.GetUnderlyingType(c.Property.PropertyType) ?? c.Property.PropertyType;
        // Only int, long, DateTime and string map to a column type here, and any other property
        // type without ColumnDataType throws; SqlSugar also maps further types such as decimal and
        // bool.
        var sqlType = !string.IsNullOrEmpty(c.Column?.ColumnDataType) ? c.Column.ColumnDataType
            : type == typeof(int) ? "int"
            : type == typeof(long) ? "bigint"
            : type == typeof(DateTime) ? "datetime"
            : type == typeof(string) ? $"varchar({(c.Column?.Length > 0 ? c.Column.Length : 255)})"
            : throw new NotSupportedException($"不支持的字段类型: {type.Name}");
        var nullable = c.Column?.IsNullable == true && c.Column.IsPrimaryKey != true ? "NULL" : "NOT NULL";
        var identity = c.Column?.IsIdentity == true ? " AUTO_INCREMENT" : "";
        return $"`{c.Property.Name}` {sqlType} {nullable}{identity}";
    }
}

public class SugarQueryable<T> where T : class, new()
{
    private readonly SqlSugarClient _client;
    private readonly List<Func<T, bool>> _filters = new();
    private readonly List<(Func<T, object> Key, bool Descending)> _orders = new();

    internal SugarQueryable(SqlSugarClient client) => _client = client;

    public SugarQueryable<T> Where(Expression<Func<T, bool>> expression)
    {
        _filters.Add(expression.Compile());
        return this;
    }

    public SugarQueryable<T> OrderBy(Expression<Func<T, object>> expression)
    {
        _orders.Add((expression.Compile(), false));
        return this;
    }

    public SugarQueryable<T> OrderByDescending(Expression<Func<T, object>> expression)
    {
        _orders.Add((expression.Compile(), true));
        return this;
    }

    public async Task<List<T>> ToListAsync()
    {
        using var connection = _client.Open();
        var rows = (await connection.QueryAsync<T>($"SELECT * FROM `{EntityInfo.Of(typeof(T)).Table}`"))
            .Where(row => _filters.All(f => f(row)));
        IOrderedEnumerable<T>? ordered = null;
        foreach (var (key, descending) in _orders)
        {
            ordered = ordered == null
                ? (descending ? rows.OrderByDescending(key) : rows.OrderBy(key))
                : (descending ? ordered.ThenByDescending(key) : ordered.ThenBy(key));
        }
        return (ordered ?? rows).ToList();
    }

    public async Task<T> FirstAsync() => (await ToListAsync()).FirstOrDefault()!;
}

public class SugarInsertable<T> where T : class, new()
{
    private readonly SqlSugarClient _client;
    private readonly T _entity;

    internal SugarInsertable(SqlSugarClient client, T entity) => (_client, _entity) = (client, entity);

    public async Task<int> ExecuteReturnIdentityAsync()
    {
        var info = EntityInfo.Of(typeof(T));
        var columns = info.ValueColumns(withIdentity: false).ToList();
        var sql = $"INSERT INTO `{info.Table}` ({string.Join(", ", columns.Select(c => $"`{c}`"))}) " +
                  $"VALUES ({string.Join(", ", columns.Select(c => "@" + c))}); SELECT LAST_INSERT_ID();";
        using var connection = _client.Open();
        return await connection.ExecuteScalarAsync<int>(sql, _entity);
    }
}

public class SugarUpdateable<T> where T : class, new()
{
    private readonly SqlSugarClient _client;
    private readonly T _entity;

    internal SugarUpdateable(SqlSugarClient client, T entity) => (_client, _entity) = (client, entity);

    public async Task<int> ExecuteCommandAsync()
    {
        var info = EntityInfo.Of(typeof(T));
        var key = info.Key.Name;
        var sets = info.ValueColumns(withIdentity: true).Where(c => c != key).Select(c => $"`{c}` = @{c}");
        using var connection = _client.Open();
        return await connection.ExecuteAsync($"UPDATE `{info.Table}` SET {string.Join(", ", sets)} WHERE `{key}` = @{key}", _entity);
    }
}

public class SugarDeleteable<T> where T : class, new()
{
    private readonly SqlSugarClient _client;
    private Expression<Func<T, bool>>? _filter;

    internal SugarDeleteable(SqlSugarClient client) => _client = client;

    public SugarDeleteable<T> Where(Expression<Func<T, bool>> expression)
    {
        _filter = expression;
        return this;
    }

    public async Task<int> ExecuteCommandAsync()
    {
        var info = EntityInfo.Of(typeof(T));
        if (_filter == null)
        {
            using var all = _client.Open();
            return await all.ExecuteAsync($"DELETE FROM `{info.Table}`");
        }
        var keys = (await _client.Queryable<T>().Where(_filter).ToListAsync()).Select(info.Key.GetValue).ToList();
        if (keys.Count == 0)
        {
            return 0;
        }
        using var connection = _client.Open();
        return await connection.ExecuteAsync($"DELETE FROM `{info.Table}` WHERE `{info.Key.Name}` IN @keys", new { keys });
    }
}

public class DbMaintenanceProvider
{
    private readonly SqlSugarClient _client;

    internal DbMaintenanceProvider(SqlSugarClient client) => _client = client;

    /// <summary>
    /// isCache is ignored, so every call queries information_schema; SqlSugar with isCache true can
    /// answer from a cached table list.
    /// </summary>
    public bool IsAnyTable(string tableName, bool isCache = true)
    {
        using var connection = _client.Open();
        return connection.ExecuteScalar<long>(
            "SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = DATABASE() AND table_name = @tableName",
            new { tableName }) > 0;
    }

    /// <summary>
    /// Only DbColumnName is filled, while SqlSugar's DbColumnInfo also carries type, length,
    /// nullability and key details; isCache is ignored here as well.
    /// </summary>
    public List<DbColumnInfo> GetColumnInfosByTableName(string tableName, bool isCache = true)
    {
        using var connection = _client.Open();
        return connection.Query<DbColumnInfo>(
            "SELECT COLUMN_NAME AS DbColumnName FROM information_schema.columns WHERE table_schema = DATABASE() AND table_name = @tableName",
            new { tableName }).ToList();
    }
}

public class CodeFirstProvider
{
    private readonly SqlSugarClient _client;

    internal CodeFirstProvider(SqlSugarClient client) => _client = client;

    /// <summary>
    /// An existing table is left as it is, because CREATE TABLE IF NOT EXISTS then does nothing;
    /// SqlSugar's InitTables also adds columns that the entity has and the table lacks.
    /// </summary>
    public void InitTables(Type entityType)
    {
        var info = EntityInfo.Of(entityType);
        var columns = info.Columns.Select(info.ColumnDefinition).Append($"PRIMARY KEY (`{info.Key.Name}`)");
        using var connection = _client.Open();
        connection.Execute($"CREATE TABLE IF NOT EXISTS `{info.Table}` ({string.Join(", ", columns)}) DEFAULT CHARSET=utf8mb4");
    }
}

public class AdoProvider
{
    private readonly SqlSugarClient _client;

    internal AdoProvider(SqlSugarClient client) => _client = client;

    public int ExecuteCommand(string sql)
    {
        using var connection = _client.Open();
        return connection.Execute(sql);
    }
}
