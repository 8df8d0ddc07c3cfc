// Stand-in for the shop's ERP: login, product keyword search, warehouses, available serial numbers
// and the sales outbound document (销售出库单), from data.json, with its state in memory.
using System.Text.Json.Nodes;

namespace StandIns;

public class Erp
{
    private readonly ErpData _data;
    private readonly HashSet<string> _tokens = new();
    private int _documentSerial;

    public Erp(ErpData data) => _data = data;

    public void Map(WebApplication app)
    {
        app.MapPost("/api/oauth/Login", (HttpRequest request) =>
        {
            var form = request.Form;
            if (form["account"] != _data.Account || form["password"] != _data.Password)
                return Results.Json(new { code = 400, msg = "账号或密码错误" });
            var token = Guid.NewGuid().ToString("N");
            lock (_tokens) _tokens.Add(token);
            return Results.Json(new { code = 200, msg = "登录成功", data = new { token } });
        });

        var api = app.MapGroup("/api/Extend").AddEndpointFilter(async (context, next) =>
        {
            lock (_tokens)
                if (!_tokens.Contains(context.HttpContext.Request.Headers.Authorization.ToString()))
                    return Results.Json(new { code = 401, msg = "未登录或登录已过期" }, statusCode: 401);
            return await next(context);
        });

        api.MapGet("/wtsp/GetListByKeyword", (string? keyword, int? currentPage, int? pageSize) =>
        {
            var page = Math.Max(currentPage ?? 1, 1);
            var size = pageSize ?? 20;
            var matching = _data.Products.Where(p => string.IsNullOrEmpty(keyword)
                || new[] { p.Spbm, p.Spmc, p.Dyspid, p.Gg }.Any(field => field.Contains(keyword))).ToList();
            return Results.Json(new
            {
                code = 200,
                msg = "操作成功",
                data = new { list = matching.Skip((page - 1) * size).Take(size), pagination = new { currentPage = page, pageSize = size, total = matching.Count } }
            });
        });

        api.MapGet("/WtXsckd/GetAvailableSerialNumbers", (string? productCode, string? warehouse, string? serialNumber) =>
        {
            lock (_data)
            {
                var serials = _data.SerialNumbers.Where(s => !s.Used && s.ProductId == productCode
                        && (string.IsNullOrEmpty(warehouse) || s.Warehouse == warehouse)
                        && (string.IsNullOrEmpty(serialNumber) || s.SerialNumber.Contains(serialNumber)))
                    .Select(s => new { serialNumber = s.SerialNumber, productCode = s.ProductId, warehouse = s.Warehouse }).ToList();
                return Results.Json(new { code = 200, msg = "操作成功", data = new { serialNumbers = serials } });
            }
        });

        api.MapGet("/WtMd", () => Results.Json(new
        {
            code = 200,
            msg = "操作成功",
            data = new { list = _data.Warehouses, pagination = new { currentPage = 1, pageSize = 1000, total = _data.Warehouses.Count } }
        }));

        api.MapPost("/WtXsckd", (JsonObject body) =>
        {
            lock (_data)
            {
                var serials = new List<SerialData>();
                var error = CheckDocument(body, serials);
                if (error != null) return Results.Json(new { code = 400, msg = error });
                serials.ForEach(s => s.Used = true);
                return Results.Json(new { code = 200, msg = "保存成功", data = new { id = $"XSCK{++_documentSerial:D6}" } });
            }
        });
    }

    private string? CheckDocument(JsonObject body, List<SerialData> serials)
    {
        var warehouse = (string?)body["cjck"];
        if (_data.Warehouses.All(w => w["id"] != warehouse)) return $"出库仓库不存在: {warehouse}";
        if (string.IsNullOrEmpty((string?)body["ddh"])) return "订单号不能为空";
        var items = body["spList"]?.AsArray() ?? new JsonArray();
        if (items.Count == 0) return "商品明细不能为空";
        foreach (var item in items)
        {
            var productId = (string?)item?["spid"];
            var product = _data.Products.FirstOrDefault(p => p.Id == productId);
            if (product == null) return $"商品不存在: {productId}";
            var count = (int?)item?["sl"] ?? 0;
            if (count <= 0) return $"商品 {product.Spmc} 的数量必须大于0";
            if (product.SpxlhType != "1") continue;
            var numbers = (item?["xlh"]?.AsArray() ?? new JsonArray()).Select(n => (string?)n).ToList();
            if (numbers.Count != count) return $"商品 {product.Spmc} 的序列号数量({numbers.Count})与出库数量({count})不符";
            foreach (var number in numbers)
            {
                var serial = _data.SerialNumbers.FirstOrDefault(s => s.SerialNumber == number && s.ProductId == productId
                    && s.Warehouse == warehouse && !s.Used && !serials.Contains(s));
                if (serial == null) return $"序列号不可用: {number}";
                serials.Add(serial);
            }
        }
        return null;
    }
}
