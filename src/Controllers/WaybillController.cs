/*
 * Serves the order waybill endpoints: an HTML print preview, a print call, a print-and-ship call
 * and a manual create-or-update of the shipping record. Every action first loads the order through
 * OrderService. A missing order gets 404 and an order in status 2 or 3 gets 400, before any other
 * work runs. The preview page posts to the print endpoint from its own button and then opens the
 * browser print dialog, so preview and print form one flow. The manual-create action reads and
 * writes the waybill table directly through an ISqlSugarClient taken from the request services. It
 * then asks OrderService for a sales outbound order and deletes a freshly inserted waybill if that
 * step fails.
 */
using Microsoft.AspNetCore.Mvc;
using DouyinLogistics.API.Services;
using SqlSugar;

namespace DouyinLogistics.API.Controllers
{
    /// <summary>
    /// ApiController makes invalid bound models return 400 before an action runs. The [controller]
    /// token resolves the base route to api/waybill, which is the path the generated preview page
    /// posts to.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class WaybillController : ControllerBase
    {
        /// <summary>
        /// Every order lookup, preview data read, print, ship, SKU check and sales-order creation
        /// goes through this service. Only the manual-create action also touches the database
        /// directly.
        /// </summary>
        private readonly OrderService _orderService;
        private readonly ILogger<WaybillController> _logger;

        /// <summary>
        /// Both dependencies come from dependency injection. OrderService must therefore be
        /// registered in the container for this controller to be built.
        /// </summary>
        public WaybillController(OrderService orderService, ILogger<WaybillController> logger)
        {
            _orderService = orderService;
            _logger = logger;
        }

        /// <summary>
        /// 获取打印预览页面HTML
        /// </summary>
        [HttpGet("{orderId}/preview")]
        public async Task<ActionResult> GetPreviewHtml(int orderId)
        {
            // Any exception thrown below, including from the service calls, is turned into a 500
            // with the exception message in the error field.
            try
            {
                // 验证订单状态
                var order = await _orderService.GetOrderByIdAsync(orderId);
                // A null order ends the request before the status check, so the status check never
                // sees a null.
                if (order == null)
                {
                    return NotFound(new { message = "订单不存在" });
                }

                // 状态验证：已取消和已退款的订单不允许修改
                if (order.Status == 2 || order.Status == 3)
                {
                    // Statuses 2 and 3 block every action in this controller with the same 400
                    // message. The check runs before any service call that could print, ship or
                    // write.
                    return BadRequest(new { message = "已取消或已退款的订单不允许进行任何操作" });
                }

                // 获取预览数据
                var preview = await _orderService.GetWaybillPreviewAsync(orderId);
                // A null preview means the order exists but has no waybill data to show. It
                // returns 404, separate from the missing-order 404 above.
                if (preview == null)
                {
                    return NotFound(new { message = "运单不存在或未创建" });
                }

                // 生成HTML页面
                var html = GeneratePreviewHtml(preview, orderId);
                // The page is returned as raw HTML with an explicit UTF-8 charset so the browser
                // renders the label directly. The Chinese text displays correctly because of that
                // charset. orderId is passed into the page so its button can call the print
                // endpoint for the same order.
                return Content(html, "text/html; charset=utf-8");
            }
            catch (Exception ex)
            {
                // Logged with the exception object so the stack trace is kept; the client receives
                // only ex.Message.
                _logger.LogError(ex, "获取打印预览失败");
                return StatusCode(500, new { message = "获取打印预览失败", error = ex.Message });
            }
        }

        /// <summary>
        /// 打印面单（只打印，不发货）
        /// </summary>
        [HttpPost("{orderId}/print")]
        public async Task<ActionResult> Print(int orderId)
        {
            // Same guard sequence as the preview: order existence, then status 2/3 rejection, then
            // the service call.
            try
            {
                // 验证订单状态
                var order = await _orderService.GetOrderByIdAsync(orderId);
                if (order == null)
                {
                    return NotFound(new { message = "订单不存在" });
                }

                // 状态验证：已取消和已退款的订单不允许修改
                if (order.Status == 2 || order.Status == 3)
                {
                    return BadRequest(new { message = "已取消或已退款的订单不允许进行任何操作" });
                }

                // Prints only; shipping is left to the print-and-ship endpoint. The result carries
                // Printed separately from Success, so a failure can still report that the label
                // was printed.
                var result = await _orderService.PrintWaybillAsync(orderId);
                // On success the tracking number is returned. The preview page's script opens the
                // print dialog only when the printed field is true, so that field drives the
                // client.
                if (result.Success)
                {
                    return Ok(new
                    {
                        message = "打印成功",
                        printed = result.Printed,
                        trackingNumber = result.TrackingNumber
                    });
                }
                else
                {
                    // Failure still returns 500 with the printed flag. A client can therefore tell
                    // a failure after printing from one before it.
                    return StatusCode(500, new
                    {
                        message = result.ErrorMessage ?? "打印失败",
                        printed = result.Printed
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "打印面单失败");
                return StatusCode(500, new { message = "打印面单失败", error = ex.Message });
            }
        }

        /// <summary>
        /// 打印面单并立即发货（全流程）
        /// </summary>
        [HttpPost("{orderId}/print-and-ship")]
        public async Task<ActionResult> PrintAndShip(int orderId)
        {
            try
            {
                // 验证订单状态
                var order = await _orderService.GetOrderByIdAsync(orderId);
                if (order == null)
                {
                    return NotFound(new { message = "订单不存在" });
                }

                // 状态验证：已取消和已退款的订单不允许修改
                if (order.Status == 2 || order.Status == 3)
                {
                    return BadRequest(new { message = "已取消或已退款的订单不允许进行任何操作" });
                }

                // Prints and then ships in one service call. Success can still come back with
                // Shipped false, which the message below reports.
                var result = await _orderService.PrintWaybillAndShipAsync(orderId);
                if (result.Success)
                {
                    // Worked cases: Shipped true gives the auto-shipped message. Shipped false
                    // with ErrorMessage "X" gives "打印成功，X". Shipped false with a null ErrorMessage
                    // gives just "打印成功". So a 200 here does not by itself mean the order was
                    // shipped.
                    var message = result.Shipped ? "打印成功，已自动发货到抖音平台" : "打印成功" + (result.ErrorMessage != null ? "，" + result.ErrorMessage : "");
                    return Ok(new
                    {
                        message = message,
                        printed = result.Printed,
                        shipped = result.Shipped,
                        trackingNumber = result.TrackingNumber
                    });
                }
                else
                {
                    // Failure reports both printed and shipped flags so the caller can see how far
                    // the flow got before it stopped.
                    return StatusCode(500, new
                    {
                        message = result.ErrorMessage ?? "打印或发货失败",
                        printed = result.Printed,
                        shipped = result.Shipped
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "打印面单并发货失败");
                return StatusCode(500, new { message = "打印面单并发货失败", error = ex.Message });
            }
        }

    /// <summary>
    /// HTML-encodes any value for placement in page markup; null becomes an empty string. Every
    /// preview field inserted into the HTML body goes through this.
    /// </summary>
    private static string Html(object? value) =>
        System.Net.WebUtility.HtmlEncode(value?.ToString() ?? string.Empty);

    /// <summary>
    /// Encodes a value for use inside the quoted JavaScript string literals in the page script, so
    /// quotes and slashes in the tracking number cannot end the literal. Null becomes an empty
    /// string.
    /// </summary>
    private static string Js(object? value) =>
        System.Text.Encodings.Web.JavaScriptEncoder.Default.Encode(value?.ToString() ?? string.Empty);

    /// <summary>
    /// 生成预览HTML页面（根据顺丰电商标快国内-模板1）
    /// </summary>
    private string GeneratePreviewHtml(DouyinLogistics.API.Models.WaybillPreview preview, int orderId)
    {
        // Uses the server's local clock, so the printed time is the server time zone at preview
        // generation, not at the moment the user clicks print.
        var printTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        // Example: OrderId "A1" and ProductName "Cup" give "A1 Cup". An empty or null ProductName
        // leaves just "A1".
        var productDisplay = !string.IsNullOrEmpty(preview.ProductName) 
            ? preview.OrderId + " " + preview.ProductName 
            : preview.OrderId;
        // A missing item count is shown as 1 on the label.
        var itemCount = preview.ItemCount ?? 1;
        // Normalizes a null spec to an empty string so the parse step below is skipped.
        var productSpec = !string.IsNullOrEmpty(preview.ProductSpec) ? preview.ProductSpec : "";
        
        // 解析商品规格
        var specDisplay = "";
        // ProductSpec is read as a JSON array of objects with name and value keys. Example:
        // [{"name":"Color","value":"Red"},{"name":"Size","value":"L"}] becomes "Color:Red;Size:L".
        if (!string.IsNullOrEmpty(productSpec))
        {
            // Any parse error is swallowed and specDisplay stays empty. A spec that is not a JSON
            // array just leaves the label without spec text instead of failing the preview.
            try
            {
                // A JSON array element without name or value renders that part as empty through
                // the indexer, for example ":Red".
                var specs = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JArray>(productSpec);
                if (specs != null)
                {
                    specDisplay = string.Join(";", specs.Select(s => $"{s["name"]}:{s["value"]}"));
                }
            }
            catch { }
        }
        
        // Continuing the example: "A1 Cup;Color:Red;Size:L". Without spec text it stays "A1 Cup".
        var fullProductDisplay = !string.IsNullOrEmpty(specDisplay) 
            ? productDisplay + ";" + specDisplay 
            : productDisplay;
        
        // Interpolated verbatim string, so CSS and script braces are doubled and attribute quotes
        // are doubled. The label is a 100mm by 180mm block, and print media hides the button and
        // page background. The tracking number appears as text, a CODE128 barcode and a QR code.
        // handlePrint posts to the print endpoint. If printed is true it waits 500 ms for the
        // codes to render, then opens the print dialog. If printed is false it shows an alert. A
        // network or JSON error shows an alert and still opens the dialog.
        return $@"
<!DOCTYPE html>
<html>
<head>
    <meta charset=""utf-8"">
    <title>顺丰运单 - {Html(preview.TrackingNumber)}</title>
    <script src=""https://cdn.jsdelivr.net/npm/jsbarcode@3.11.5/dist/JsBarcode.all.min.js""></script>
    <script src=""https://cdn.jsdelivr.net/npm/qrcode@1.5.3/build/qrcode.min.js""></script>
    <style>
        * {{
            margin: 0;
            padding: 0;
            box-sizing: border-box;
        }}
        body {{
            font-family: 'Microsoft YaHei', 'SimHei', Arial, sans-serif;
            background: #f5f5f5;
            padding: 20px;
        }}
        .waybill-label {{
            width: 100mm;
            height: 180mm;
            background: white;
            border: 1px solid #ddd;
            padding: 8mm;
            margin: 0 auto;
            position: relative;
            font-size: 10px;
            line-height: 1.4;
        }}
        .sf-header {{
            display: flex;
            justify-content: space-between;
            align-items: center;
            border-bottom: 2px solid #000;
            padding-bottom: 5px;
            margin-bottom: 8px;
        }}
        .sf-logo {{
            font-weight: bold;
            font-size: 14px;
            color: #d32f2f;
        }}
        .sf-service {{
            font-size: 11px;
            color: #666;
        }}
        .sf-status {{
            font-size: 10px;
            color: #333;
        }}
        .print-info {{
            display: flex;
            justify-content: space-between;
            font-size: 9px;
            color: #666;
            margin-bottom: 8px;
        }}
        .tracking-section {{
            text-align: center;
            margin: 10px 0;
            padding: 8px 0;
            border: 2px solid #000;
        }}
        .tracking-number {{
            font-size: 22px;
            font-weight: bold;
            letter-spacing: 2px;
            margin: 5px 0;
        }}
        .barcode-container {{
            margin: 5px 0;
            text-align: center;
        }}
        .barcode {{
            height: 40px;
        }}
        .tracking-vertical {{
            position: absolute;
            left: 2mm;
            top: 20mm;
            writing-mode: vertical-lr;
            font-size: 8px;
            letter-spacing: 1px;
        }}
        .tracking-vertical-right {{
            position: absolute;
            right: 2mm;
            top: 20mm;
            writing-mode: vertical-lr;
            font-size: 8px;
            letter-spacing: 1px;
        }}
        .info-section {{
            margin: 8px 0;
            border: 1px solid #ddd;
            padding: 5px;
        }}
        .section-title {{
            font-weight: bold;
            font-size: 11px;
            margin-bottom: 3px;
            border-bottom: 1px solid #ddd;
            padding-bottom: 2px;
        }}
        .info-row {{
            font-size: 9px;
            margin: 2px 0;
            line-height: 1.5;
        }}
        .receiver-section {{
            display: flex;
            justify-content: space-between;
        }}
        .receiver-info {{
            flex: 1;
        }}
        .qrcode-container {{
            width: 35mm;
            text-align: center;
        }}
        .qrcode {{
            width: 30mm;
            height: 30mm;
        }}
        .product-section {{
            margin: 8px 0;
            border: 1px solid #ddd;
            padding: 5px;
        }}
        .product-item {{
            font-size: 9px;
            line-height: 1.4;
            margin: 3px 0;
        }}
        .product-count {{
            display: inline-block;
            width: 8mm;
            height: 8mm;
            border: 1px solid #000;
            border-radius: 50%;
            text-align: center;
            line-height: 8mm;
            font-size: 8px;
            margin-right: 3px;
        }}
        .douyin-logo {{
            position: absolute;
            bottom: 5mm;
            left: 5mm;
            font-size: 8px;
            color: #333;
        }}
        .sf-logo-bottom {{
            position: absolute;
            bottom: 5mm;
            right: 5mm;
            transform: rotate(180deg);
            font-size: 8px;
            color: #d32f2f;
        }}
        .print-button {{
            text-align: center;
            margin-top: 20px;
        }}
        .print-btn {{
            background: #d32f2f;
            color: white;
            border: none;
            padding: 12px 40px;
            font-size: 16px;
            cursor: pointer;
            border-radius: 4px;
        }}
        .print-btn:hover {{
            background: #b71c1c;
        }}
        @media print {{
            body {{
                background: white;
                padding: 0;
            }}
            .waybill-label {{
                margin: 0;
                border: none;
                page-break-after: always;
            }}
            .print-button {{
                display: none;
            }}
        }}
    </style>
</head>
<body>
    <div class=""waybill-label"">
        <!-- 左侧运单号（竖排） -->
        <div class=""tracking-vertical"">{Html(preview.TrackingNumber)}</div>
        <!-- 右侧运单号（竖排） -->
        <div class=""tracking-vertical-right"">{Html(preview.TrackingNumber)}</div>
        
        <!-- 头部：顺丰标志和服务类型 -->
        <div class=""sf-header"">
            <div class=""sf-logo"">SF 顺丰速运</div>
            <div class=""sf-service"">电商标快</div>
            <div class=""sf-status"">已验视</div>
        </div>

        <!-- 打印信息 -->
        <div class=""print-info"">
            <span>打印时间 {printTime}</span>
            <span>第1/1个</span>
            </div>
        
        <!-- 运单号区域 -->
        <div class=""tracking-section"">
            <div class=""tracking-number"">{Html(preview.TrackingNumber)}</div>
            <div class=""barcode-container"">
                <svg class=""barcode"" id=""barcode""></svg>
            </div>
        </div>

        <!-- 收件人信息 -->
        <div class=""info-section"">
            <div class=""section-title"">收</div>
            <div class=""receiver-section"">
                <div class=""receiver-info"">
                    <div class=""info-row"">隐私号码: {Html(preview.Receiver.Phone)}</div>
                    <div class=""info-row"">{Html(preview.Receiver.Name)}</div>
                    <div class=""info-row"">{Html(preview.Receiver.Province)}{Html(preview.Receiver.City)}{Html(preview.Receiver.District)}{Html(preview.Receiver.Address)}</div>
            </div>
                <div class=""qrcode-container"">
                    <canvas class=""qrcode"" id=""qrcode""></canvas>
            </div>
            </div>
        </div>

        <!-- 寄件人信息 -->
        <div class=""info-section"">
            <div class=""section-title"">寄</div>
            <div class=""info-row"">{Html(preview.Sender.Name)} {Html(preview.Sender.Phone)}</div>
            <div class=""info-row"">{Html(preview.Sender.Province)}{Html(preview.Sender.City)}{Html(preview.Sender.District)}{Html(preview.Sender.Address)}</div>
            </div>
        
        <!-- 商品信息 -->
        <div class=""product-section"">
            <div class=""info-row"">
                <span class=""product-count"">包</span>
                <span>{Html(fullProductDisplay)} {itemCount}件</span>
            </div>
        </div>

        <!-- 抖音商城标志 -->
        <div class=""douyin-logo"">
            <div>抖音商城</div>
            <div style=""font-size: 7px;"">超值好物省心造</div>
        </div>
        
        <!-- 底部顺丰标志（倒置） -->
        <div class=""sf-logo-bottom"">
            <div>SF EXPRESS</div>
            <div>顺丰速运</div>
        </div>
    </div>
    
    <div class=""print-button"">
        <button class=""print-btn"" onclick=""handlePrint()"">打印面单</button>
    </div>
    
    <script>
        // 生成条形码
        JsBarcode(""#barcode"", ""{Js(preview.TrackingNumber)}"", {{
            format: ""CODE128"",
            width: 1.5,
            height: 40,
            displayValue: false
        }});
        
        // 生成二维码
        QRCode.toCanvas(document.getElementById('qrcode'), '{Js(preview.TrackingNumber)}', {{
            width: 120,
            margin: 1
        }}, function (error) {{
            if (error) console.error(error);
        }});
        
        async function handlePrint() {{
            try {{
                // 调用打印接口（只打印，不发货）
                const response = await fetch('/api/waybill/{orderId}/print', {{
                    method: 'POST',
                    headers: {{
                        'Content-Type': 'application/json'
                    }}
                }});
                
                const result = await response.json();
                
                if (result.printed) {{
                    // 延迟一下再打印，确保条形码和二维码已渲染
                    setTimeout(() => {{
                        window.print();
                    }}, 500);
                }} else {{
                    alert(result.message || '打印失败');
                }}
            }} catch (error) {{
                console.error('打印失败:', error);
                alert('打印失败，请稍后重试');
                setTimeout(() => {{
                    window.print();
                }}, 500);
            }}
        }}
    </script>
</body>
</html>";
    }

    /// <summary>
    /// 手动创建发货单
    /// </summary>
    [HttpPost("manual-create")]
    public async Task<ActionResult> ManualCreateWaybill([FromBody] ManualCreateWaybillRequest request)
    {
        // Outer catch covers validation, the database reads and the waybill write. The sales-order
        // step has its own inner try below so it can roll back.
        try
        {
            // A null ProductItems list is logged as count 0 rather than failing.
            _logger.LogInformation("收到手动创建发货单请求: OrderId={OrderId}, ProductItemsCount={Count}", 
                request.OrderId, request.ProductItems?.Count ?? 0);
            
            // 记录接收到的商品数据（用于调试）
            if (request.ProductItems != null && request.ProductItems.Count > 0)
            {
                // Logs only the first item in serialized form, which shows the shape of the
                // incoming product JSON.
                _logger.LogInformation("接收到的商品数据（第一个）: {FirstProduct}", 
                    Newtonsoft.Json.JsonConvert.SerializeObject(request.ProductItems[0]));
            }
            else
            {
                _logger.LogWarning("接收到的ProductItems为空或数量为0");
            }

            // 验证订单是否存在
            var order = await _orderService.GetOrderByIdAsync(request.OrderId);
            // Order existence is checked before the status check and before any database access
            // through the injected client.
            if (order == null)
            {
                return NotFound(new { message = "订单不存在" });
            }

            // 状态验证：已取消和已退款的订单不允许修改
            if (order.Status == 2 || order.Status == 3)
            {
                // Cancelled or refunded orders get no waybill write and no sales order.
                return BadRequest(new { message = "已取消或已退款的订单不允许进行任何操作" });
            }

            // 检查是否已经提交过发货单（只有在发货单已打印完成后才禁止再次发货，状态1表示"已打印"）
            var db = HttpContext.RequestServices.GetRequiredService<ISqlSugarClient>();
            // Resolves the database client per request from the request services. It takes the
            // most recent waybill for this order by CreateTime. The null checks below treat no row
            // as meaning no waybill exists yet.
            var existingWaybill = await db.Queryable<DouyinLogistics.API.Models.Waybill>()
                .Where(w => w.OrderId == request.OrderId)
                .OrderByDescending(w => w.CreateTime)
                .FirstAsync();

            // 只有在发货单已打印完成（状态1）后才禁止再次发货
            if (existingWaybill != null && existingWaybill.Status >= 1)
            {
                // Status 1 is reported as printed and any higher status as shipped. Only status 0,
                // or no waybill, reaches the update or create branches.
                var statusText = existingWaybill.Status == 1 ? "已打印" : "已发货";
                return BadRequest(new { message = $"该发货单已{statusText}，不允许重复提交" });
            }

            // 验证订单中的商品SKU是否存在（在更新或创建发货单之前验证）
            _logger.LogInformation("开始验证订单SKU: OrderId={OrderId}", request.OrderId);
            // SKU validation runs before any insert or update. A failure here returns 400 with the
            // missing products list and leaves the waybill table untouched.
            var validateResult = await _orderService.ValidateOrderSkusAsync(request.OrderId);
            if (!validateResult.Success)
            {
                _logger.LogWarning("SKU验证失败: OrderId={OrderId}, Error={Error}", request.OrderId, validateResult.ErrorMessage);
                return BadRequest(new 
                { 
                    message = "无法提交发货单：" + validateResult.ErrorMessage,
                    missingProducts = validateResult.MissingProducts
                });
            }
            _logger.LogInformation("SKU验证通过: OrderId={OrderId}", request.OrderId);

            // isUpdate decides later whether a failed sales-order step deletes the waybill. Only
            // newly inserted rows are removed.
            bool isUpdate = false;
            DouyinLogistics.API.Models.Waybill waybill;
            // waybillId is set in both branches: from the existing row on update, from the
            // returned identity on insert.
            int waybillId;
            
            // 如果发货单已存在但未打印（状态0），则更新现有记录；否则创建新记录
            if (existingWaybill != null)
            {
                // 更新现有发货单（状态为0，未打印）
                existingWaybill.LogisticsCompany = request.LogisticsCompany ?? existingWaybill.LogisticsCompany ?? "顺丰";
                // Fallback order is request value, then the existing waybill value, then the order
                // value, then an empty string. A stored empty string is not null, so it wins over
                // the order value. Example: a null request.ReceiverName with a stored "" keeps ""
                // even if the order has a name. LogisticsCompany instead falls back to a fixed
                // default.
                existingWaybill.ReceiverName = request.ReceiverName ?? existingWaybill.ReceiverName ?? order.ReceiverName ?? "";
                existingWaybill.ReceiverPhone = request.ReceiverPhone ?? existingWaybill.ReceiverPhone ?? order.ReceiverPhone ?? "";
                existingWaybill.ReceiverAddress = request.ReceiverAddress ?? existingWaybill.ReceiverAddress ?? order.ReceiverAddress ?? "";
                existingWaybill.Province = request.Province ?? existingWaybill.Province ?? order.Province ?? "";
                existingWaybill.City = request.City ?? existingWaybill.City ?? order.City ?? "";
                existingWaybill.District = request.District ?? existingWaybill.District ?? order.District ?? "";
                // Street has no empty-string fallback, so it can stay null when all three sources
                // are null.
                existingWaybill.Street = request.Street ?? existingWaybill.Street ?? order.Street;
                // Sender fields have no order fallback; they come only from the request or the
                // stored waybill.
                existingWaybill.SenderName = request.SenderName ?? existingWaybill.SenderName ?? "";
                existingWaybill.SenderPhone = request.SenderPhone ?? existingWaybill.SenderPhone ?? "";
                existingWaybill.SenderAddress = request.SenderAddress ?? existingWaybill.SenderAddress ?? "";
                // A null request Cjck keeps the stored value rather than clearing it.
                existingWaybill.Cjck = request.Cjck ?? existingWaybill.Cjck;
                
                // 更新商品信息
                if (request.ProductItems != null && request.ProductItems.Count > 0)
                {
                    // 将商品转换为正确的格式再保存
                    var updatedProductItems = new List<object>();
                    // Items bound as object arrive as JsonElement when System.Text.Json binds the
                    // body. The raw JSON is re-parsed with Newtonsoft so the serializer below
                    // writes the item's JSON values. Without this it would write the JsonElement's
                    // own properties. A JSON null item keeps the original element.
                    foreach (var item in request.ProductItems)
                    {
                        // 如果是JsonElement，先取原始JSON再反序列化为对象
                        if (item is System.Text.Json.JsonElement jsonElement)
                        {
                            var jsonString = jsonElement.GetRawText();
                            var deserialized = Newtonsoft.Json.JsonConvert.DeserializeObject(jsonString);
                            updatedProductItems.Add(deserialized ?? item);
                        }
                        else
                        {
                            updatedProductItems.Add(item);
                        }
                    }
                    // Stored as one compact JSON array string, the same form the create branch
                    // produces.
                    var productInfo = Newtonsoft.Json.JsonConvert.SerializeObject(updatedProductItems, Newtonsoft.Json.Formatting.None);
                    _logger.LogInformation("更新发货单商品信息: OrderId={OrderId}, ProductItemsCount={Count}, ProductInfo={ProductInfo}", 
                        request.OrderId, request.ProductItems.Count, productInfo);
                    
                    // 记录第一个商品的详细信息（用于调试规格格式问题）
                    _logger.LogInformation("更新发货单商品信息 - 第一个商品: {FirstProduct}", 
                        updatedProductItems.Count > 0 ? Newtonsoft.Json.JsonConvert.SerializeObject(updatedProductItems[0]) : "无商品");
                    
                    // ProductInfo is replaced only when at least one item was sent.
                    existingWaybill.ProductInfo = productInfo;
                }
                else
                {
                    // An empty or null list leaves the stored ProductInfo unchanged on update. The
                    // create branch writes "[]" in the same case.
                    _logger.LogWarning("更新发货单商品信息 - ProductItems为空或数量为0: OrderId={OrderId}", request.OrderId);
                    // 不更新ProductInfo，保持原有值
                }
                
                // A null Remark keeps the stored remark; there is no way to clear it through this
                // field.
                existingWaybill.Remark = request.Remark ?? existingWaybill.Remark;
                // Only UpdateTime changes on update; CreateTime and Status stay as stored, so
                // Status remains 0.
                existingWaybill.UpdateTime = DateTime.Now;
                
                // Writes the whole entity back by its primary key. All fields set above are
                // therefore persisted together.
                await db.Updateable(existingWaybill).ExecuteCommandAsync();
                waybill = existingWaybill;
                // The existing row's Id becomes the id returned to the client and the one the
                // rollback would use.
                waybillId = existingWaybill.Id;
                isUpdate = true;
                _logger.LogInformation("更新发货单成功: WaybillId={WaybillId}, OrderId={OrderId}", waybillId, request.OrderId);
            }
            else
            {
                // 创建新发货单记录
                waybill = new DouyinLogistics.API.Models.Waybill
                {
                    OrderId = request.OrderId,
                    OrderId_Douyin = order.OrderId,
                    TrackingNumber = "", // 不设置默认值，避免被认为是真实运单号
                    LogisticsCompany = request.LogisticsCompany ?? "顺丰",
                    Status = 0, // 0=未打印
                    ReceiverName = request.ReceiverName ?? order.ReceiverName ?? "",
                    ReceiverPhone = request.ReceiverPhone ?? order.ReceiverPhone ?? "",
                    ReceiverAddress = request.ReceiverAddress ?? order.ReceiverAddress ?? "",
                    Province = request.Province ?? order.Province ?? "",
                    City = request.City ?? order.City ?? "",
                    District = request.District ?? order.District ?? "",
                    Street = request.Street ?? order.Street,
                    SenderName = request.SenderName ?? "",
                    SenderPhone = request.SenderPhone ?? "",
                    SenderAddress = request.SenderAddress ?? "",
                    Cjck = request.Cjck,
                    ProductInfo = "", // 后续设置
                    Remark = request.Remark,
                    CreateTime = DateTime.Now,
                    UpdateTime = DateTime.Now
                };

                // 处理商品信息
                if (request.ProductItems != null && request.ProductItems.Count > 0)
                {
                    // 将商品转换为正确的格式再保存
                    var createProductItems = new List<object>();
                    // Same JsonElement normalization as the update branch, so created and updated
                    // rows store products in one format.
                    foreach (var item in request.ProductItems)
                    {
                        // 如果是JsonElement，先取原始JSON再反序列化为对象
                        if (item is System.Text.Json.JsonElement jsonElement)
                        {
                            var jsonString = jsonElement.GetRawText();
                            var deserialized = Newtonsoft.Json.JsonConvert.DeserializeObject(jsonString);
                            createProductItems.Add(deserialized ?? item);
                        }
                        else
                        {
                            createProductItems.Add(item);
                        }
                    }
                    // Example: two items sent as objects become one string like [{...},{...}] with
                    // no whitespace.
                    var productInfo = Newtonsoft.Json.JsonConvert.SerializeObject(createProductItems, Newtonsoft.Json.Formatting.None);
                    _logger.LogInformation("创建发货单商品信息: OrderId={OrderId}, ProductItemsCount={Count}, ProductInfo={ProductInfo}", 
                        request.OrderId, request.ProductItems.Count, productInfo);
                    
                    // 记录第一个商品的详细信息（用于调试规格格式问题）
                    _logger.LogInformation("创建发货单商品信息 - 第一个商品: {FirstProduct}", 
                        createProductItems.Count > 0 ? Newtonsoft.Json.JsonConvert.SerializeObject(createProductItems[0]) : "无商品");
                    
                    // Overwrites the empty placeholder set in the initializer.
                    waybill.ProductInfo = productInfo;
                }
                else
                {
                    _logger.LogWarning("创建发货单商品信息 - ProductItems为空或数量为0: OrderId={OrderId}", request.OrderId);
                    // An empty list stores "[]", so a created row's ProductInfo always holds a
                    // JSON array string.
                    waybill.ProductInfo = "[]"; // 设置为空数组而不是空字符串
                }

                // 保存发货单
                waybillId = await db.Insertable(waybill).ExecuteReturnIdentityAsync();
                
                // Logs the identity returned by the insert, which is the id later used for a
                // rollback delete.
                _logger.LogInformation("手动创建发货单成功: WaybillId={WaybillId}, OrderId={OrderId}", waybillId, request.OrderId);
            }

            // 自动创建销售出库单
            try
            {
                // The sales outbound order is created only after the waybill is saved. A failure
                // here undoes a new waybill but not an update.
                _logger.LogInformation("开始为订单创建销售出库单: OrderId={OrderId}", request.OrderId);
                // The service is called with only the order id, so it works from the stored order
                // and waybill data, not the request body.
                var salesOrderResult = await _orderService.CreateSalesOrderAsync(request.OrderId);
                
                // Success returns 200 with both ids. Failure takes the rollback path and returns
                // 400 instead of 500.
                if (salesOrderResult.Success)
                {
                    _logger.LogInformation("销售出库单创建成功: OrderId={OrderId}, SalesOrderId={SalesOrderId}", 
                        request.OrderId, salesOrderResult.SalesOrderId);
                    
                    // The message tells the client whether an existing unprinted waybill was
                    // updated or a new one created.
                    var successMessage = isUpdate ? "发货单更新成功" : "发货单创建成功";
                    // The summary's status comes from the in-memory waybill. For both branches
                    // that is 0, since statuses 1 and above were rejected earlier.
                    return Ok(new
                    {
                        message = successMessage + "，销售出库单已创建",
                        waybillId = waybillId,
                        salesOrderId = salesOrderResult.SalesOrderId,
                        waybill = new 
                        {
                            id = waybillId,
                            orderId = waybill.OrderId,
                            orderIdDouyin = waybill.OrderId_Douyin,
                            status = waybill.Status,
                            createTime = waybill.CreateTime
                        }
                    });
                }
                else
                {
                        // On failure a newly inserted waybill is deleted by id. An updated waybill
                        // keeps the new field values already written, so the update is not
                        // reverted.
                        _logger.LogError("销售出库单创建失败，回滚发货单: OrderId={OrderId}, Error={Error}", 
                            request.OrderId, salesOrderResult.ErrorMessage);
                        
                        // 如果是新创建的发货单，删除它；如果是更新的发货单，保持原样
                        if (!isUpdate)
                        {
                            // A failed delete is only logged. The client still gets the same 400,
                            // and the new waybill row may remain.
                            try
                            {
                                await db.Deleteable<DouyinLogistics.API.Models.Waybill>()
                                    .Where(w => w.Id == waybillId)
                                    .ExecuteCommandAsync();
                                _logger.LogInformation("已删除新创建的发货单: WaybillId={WaybillId}", waybillId);
                            }
                            catch (Exception deleteEx)
                            {
                                _logger.LogError(deleteEx, "删除发货单失败: WaybillId={WaybillId}", waybillId);
                            }
                        }
                    
                    // Returns the service's error text both inside the message and as a separate
                    // error field.
                    return BadRequest(new
                    {
                        message = "无法提交发货单：销售出库单创建失败 - " + salesOrderResult.ErrorMessage,
                        error = salesOrderResult.ErrorMessage
                    });
                }
            }
            catch (Exception salesOrderEx)
            {
                    // Exception path of the sales-order step. It mirrors the failure branch:
                    // delete a new waybill, keep an updated one, return 400.
                    _logger.LogError(salesOrderEx, "创建销售出库单时发生异常，回滚发货单: OrderId={OrderId}", request.OrderId);
                    
                    // 如果是新创建的发货单，删除它
                    if (!isUpdate)
                    {
                        try
                        {
                            // Deletes by the identity returned at insert time, so only the row
                            // created in this request is removed.
                            await db.Deleteable<DouyinLogistics.API.Models.Waybill>()
                                .Where(w => w.Id == waybillId)
                                .ExecuteCommandAsync();
                            _logger.LogInformation("已删除新创建的发货单: WaybillId={WaybillId}", waybillId);
                        }
                        catch (Exception deleteEx)
                        {
                            _logger.LogError(deleteEx, "删除发货单失败: WaybillId={WaybillId}", waybillId);
                        }
                    }
                    
                    // The exception message is passed to the client in both message and error.
                    return BadRequest(new
                    {
                        message = "无法提交发货单：创建销售出库单时发生异常 - " + salesOrderEx.Message,
                        error = salesOrderEx.Message
                    });
                }
            }
            catch (Exception ex)
            {
                // Reached for failures before the sales-order step, such as database errors on the
                // query, insert or update. These return 500 with no rollback.
                _logger.LogError(ex, "手动创建/更新发货单失败");
                return StatusCode(500, new { message = "手动创建/更新发货单失败", error = ex.Message });
            }
        }
    }

    /// <summary>
    /// 手动创建发货单请求
    /// </summary>
    public class ManualCreateWaybillRequest
    {
        /// <summary>
        /// Only OrderId is required in practice. Every nullable field left null falls back to
        /// stored waybill or order values in the action.
        /// </summary>
        public int OrderId { get; set; }
        public string? LogisticsCompany { get; set; }
        public string? ReceiverName { get; set; }
        public string? ReceiverPhone { get; set; }
        public string? ReceiverAddress { get; set; }
        public string? Province { get; set; }
        public string? City { get; set; }
        public string? District { get; set; }
        public string? Street { get; set; }
        public string? SenderName { get; set; }
        public string? SenderPhone { get; set; }
        public string? SenderAddress { get; set; }
        public string? Cjck { get; set; }
        /// <summary>
        /// Declared as object so item shape is not fixed. Each item is re-parsed from its raw JSON
        /// before being stored in ProductInfo.
        /// </summary>
        public List<object>? ProductItems { get; set; }
        /// <summary>
        /// Stored as given on create. On update a null value keeps the previous remark.
        /// </summary>
        public string? Remark { get; set; }
    }
}
