/*
 * View model for showing a waybill: order and tracking numbers, sender and receiver contacts,
 * courier name and optional product fields.
 */
namespace DouyinLogistics.API.Models;

public class WaybillPreview
{
    public string OrderId { get; set; } = string.Empty;
    public string TrackingNumber { get; set; } = string.Empty;
    
    /// <summary>
    /// Initialised with new(), so both contacts are non-null on a fresh preview.
    /// </summary>
    public ContactInfo Sender { get; set; } = new();
    public ContactInfo Receiver { get; set; } = new();
    
    public string LogisticsCompany { get; set; } = "顺丰";
    public DateTime CreateTime { get; set; }

    // 商品信息
    public string? ProductName { get; set; }
    public int? ItemCount { get; set; }
    public string? ProductSpec { get; set; }
}
