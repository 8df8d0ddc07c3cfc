/*
 * SqlSugar entity for the waybills table: one label with the tracking number, status, print and
 * ship times, plus a copy of the receiver and sender details taken when the row is written. Two
 * order keys sit side by side: an int and the platform's string number. Both timestamps default to
 * local time at construction.
 */
using SqlSugar;

namespace DouyinLogistics.API.Models;

[SugarTable("waybills")]
public class Waybill
{
    [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
    public int Id { get; set; }
    
    /// <summary>
    /// Integer key, separate from the string order number in OrderId_Douyin.
    /// </summary>
    [SugarColumn(IsNullable = false)]
    public int OrderId { get; set; }
    
    [SugarColumn(Length = 100)]
    public string OrderId_Douyin { get; set; } = string.Empty;
    
    /// <summary>
    /// Required column with an empty default, so an unset number is stored as empty text, not null.
    /// </summary>
    [SugarColumn(Length = 100)]
    public string TrackingNumber { get; set; } = string.Empty;
    
    [SugarColumn(Length = 50)]
    public string LogisticsCompany { get; set; } = "顺丰";
    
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
    
    public int Status { get; set; }
    
    [SugarColumn(Length = 100, IsNullable = true)]
    public string? Street { get; set; }
    
    [SugarColumn(Length = 100)]
    public string SenderName { get; set; } = string.Empty;
    
    [SugarColumn(Length = 50)]
    public string SenderPhone { get; set; } = string.Empty;
    
    [SugarColumn(Length = 500)]
    public string SenderAddress { get; set; } = string.Empty;
    
    /// <summary>
    /// TEXT column, so product info has no length cap.
    /// </summary>
    [SugarColumn(ColumnDataType = "TEXT", IsNullable = true)]
    public string? ProductInfo { get; set; }
    
    /// <summary>
    /// Both times stay null unless set.
    /// </summary>
    [SugarColumn(IsNullable = true)]
    public DateTime? PrintTime { get; set; }
    
    [SugarColumn(IsNullable = true)]
    public DateTime? ShipTime { get; set; }
    
    public DateTime CreateTime { get; set; } = DateTime.Now;
    
    public DateTime UpdateTime { get; set; } = DateTime.Now;

    [SugarColumn(Length = 500, IsNullable = true)]
    public string? Remark { get; set; }

    [SugarColumn(Length = 100, IsNullable = true)]
    public string? Cjck { get; set; }

    [SugarColumn(Length = 100, IsNullable = true)]
    public string? SalesOrderId { get; set; }
}
