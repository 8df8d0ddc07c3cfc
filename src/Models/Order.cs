/*
 * SqlSugar entity for the orders table, holding one platform order as stored locally: its order
 * number, status, tracking number, amounts, product text, receiver address and encrypted receiver
 * fields. Nullable columns carry the optional data, while the receiver and region columns are
 * required and default to empty strings. CreateTime and UpdateTime take the local clock when an
 * instance is built, not when it is saved. The two merge lists live only in memory.
 */
using SqlSugar;

namespace DouyinLogistics.API.Models;

[SugarTable("orders")]
public class Order
{
    /// <summary>
    /// Database-generated key, separate from the platform's string OrderId.
    /// </summary>
    [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
    public int Id { get; set; }
    
    /// <summary>
    /// Platform order number, capped at 100 characters; nothing here makes it unique.
    /// </summary>
    [SugarColumn(Length = 100)]
    public string OrderId { get; set; } = string.Empty;
    
    public int Status { get; set; }
    
    [SugarColumn(Length = 100, IsNullable = true)]
    public string? TrackingNumber { get; set; }
    
    [SugarColumn(IsNullable = true)]
    public DateTime? PayTime { get; set; }
    
    [SugarColumn(IsNullable = true)]
    public long? OrderAmount { get; set; }
    
    [SugarColumn(IsNullable = true)]
    public long? PayAmount { get; set; }
    
    [SugarColumn(IsNullable = true)]
    public int? ItemCount { get; set; }
    
    [SugarColumn(Length = 500, IsNullable = true)]
    public string? ProductName { get; set; }
    
    [SugarColumn(Length = 500, IsNullable = true)]
    public string? ProductPic { get; set; }
    
    [SugarColumn(Length = 1000, IsNullable = true)]
    public string? ProductSpec { get; set; }

    /// <summary>
    /// TEXT column, so the item list has no length cap.
    /// </summary>
    [SugarColumn(ColumnDataType = "TEXT", IsNullable = true)]
    public string? ProductItems { get; set; }

    [SugarColumn(Length = 500, IsNullable = true)]
    public string? BuyerWords { get; set; }

    [SugarColumn(Length = 500, IsNullable = true)]
    public string? SellerWords { get; set; }

    [SugarColumn(Length = 500, IsNullable = true)]
    public string? EncryptReceiver { get; set; }

    [SugarColumn(Length = 500, IsNullable = true)]
    public string? EncryptTel { get; set; }

    [SugarColumn(Length = 500, IsNullable = true)]
    public string? EncryptDetail { get; set; }

    [SugarColumn(Length = 100, IsNullable = true)]
    public string? Street { get; set; }

    [SugarColumn(Length = 100, IsNullable = true)]
    public string? OpenId { get; set; }
    
    [SugarColumn(Length = 100)]
    public string ReceiverName { get; set; } = string.Empty;
    
    [SugarColumn(Length = 50)]
    public string ReceiverPhone { get; set; } = string.Empty;
    
    [SugarColumn(Length = 500)]
    public string ReceiverAddress { get; set; } = string.Empty;
    
    [SugarColumn(Length = 50)]
    public string Province { get; set; } = string.Empty;
    
    [SugarColumn(Length = 50)]
    public string City { get; set; } = string.Empty;
    
    [SugarColumn(Length = 50)]
    public string District { get; set; } = string.Empty;
    
    /// <summary>
    /// Defaults to the courier name literal on every new Order.
    /// </summary>
    [SugarColumn(Length = 50)]
    public string LogisticsCompany { get; set; } = "顺丰";
    
    /// <summary>
    /// DateTime.Now is local time, evaluated when the object is constructed.
    /// </summary>
    public DateTime CreateTime { get; set; } = DateTime.Now;
    
    public DateTime UpdateTime { get; set; } = DateTime.Now;

    /// <summary>
    /// IsIgnore keeps these lists out of the table; they exist only while the object is in memory.
    /// </summary>
    [SugarColumn(IsIgnore = true)]
    public List<int>? MergedOrderIds { get; set; }

    [SugarColumn(IsIgnore = true)]
    public List<string>? MergedOrderNumbers { get; set; }
}
