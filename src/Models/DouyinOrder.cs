/*
 * Newtonsoft shapes for an order-list response: an envelope with an error number and tip, a data
 * block with a count and the list, and one DouyinOrder per entry. Snake-case JsonProperty names
 * map the payload keys, and each property without one binds by its own name instead.
 */
using Newtonsoft.Json;

namespace DouyinLogistics.API.Models;

public class DouyinOrderResponse
{
    /// <summary>
    /// Data is nullable, so callers must check it before reading OrderList.
    /// </summary>
    [JsonProperty("err_no")]
    public int ErrNo { get; set; }
    
    [JsonProperty("err_tips")]
    public string? ErrTips { get; set; }
    
    [JsonProperty("data")]
    public DouyinOrderData? Data { get; set; }
}

public class DouyinOrderData
{
    /// <summary>
    /// Read as sent; nothing here ties it to the length of OrderList.
    /// </summary>
    [JsonProperty("count")]
    public int Count { get; set; }
    
    [JsonProperty("order_list")]
    public List<DouyinOrder>? OrderList { get; set; }
}

public class DouyinOrder
{
    [JsonProperty("order_id")]
    public string OrderId { get; set; } = string.Empty;
    
    [JsonProperty("order_status")]
    public int OrderStatus { get; set; }
    
    [JsonProperty("receiver_name")]
    public string ReceiverName { get; set; } = string.Empty;
    
    [JsonProperty("receiver_phone")]
    public string ReceiverPhone { get; set; } = string.Empty;
    
    [JsonProperty("receiver_address")]
    public string ReceiverAddress { get; set; } = string.Empty;
    
    [JsonProperty("province")]
    public string Province { get; set; } = string.Empty;
    
    [JsonProperty("city")]
    public string City { get; set; } = string.Empty;
    
    [JsonProperty("district")]
    public string District { get; set; } = string.Empty;
    
    [JsonProperty("tracking_number")]
    public string? TrackingNumber { get; set; }
    
    /// <summary>
    /// No JsonProperty, so Newtonsoft matches a key spelled like the property (ignoring case), not
    /// a snake-case key.
    /// </summary>
    public DateTime? PayTime { get; set; }
    
    /// <summary>
    /// Whole-number amounts, nullable so an absent key stays null rather than becoming zero.
    /// </summary>
    [JsonProperty("order_amount")]
    public long? OrderAmount { get; set; }

    [JsonProperty("pay_amount")]
    public long? PayAmount { get; set; }

    [JsonProperty("item_count")]
    public int? ItemCount { get; set; }

    [JsonProperty("product_name")]
    public string? ProductName { get; set; }

    [JsonProperty("product_pic")]
    public string? ProductPic { get; set; }

    [JsonProperty("product_spec")]
    public string? ProductSpec { get; set; }

    [JsonProperty("product_items")]
    public string? ProductItems { get; set; }

    [JsonProperty("buyer_words")]
    public string? BuyerWords { get; set; }

    [JsonProperty("seller_words")]
    public string? SellerWords { get; set; }

    /// <summary>
    /// The encrypted fields, Street and OpenId also lack JsonProperty and bind by property name.
    /// </summary>
    public string? EncryptReceiver { get; set; }

    public string? EncryptTel { get; set; }

    public string? EncryptDetail { get; set; }

    public string? Street { get; set; }

    public string? OpenId { get; set; }
}
