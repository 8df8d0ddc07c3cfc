/*
 * Newtonsoft shapes for the courier's order-creation call. The request carries a sender contact
 * (jContact), a receiver contact (dContact), cargo lines and the order id, and SfService
 * serializes it and then Base64-encodes it. The response wraps a result code, an error message and
 * a list of waybill numbers.
 */
using Newtonsoft.Json;

namespace DouyinLogistics.API.Models;

public class SfWaybillRequest
{
    [JsonProperty("jContact")]
    public SfContact? JContact { get; set; }
    
    [JsonProperty("dContact")]
    public SfContact? DContact { get; set; }
    
    [JsonProperty("cargoDetails")]
    public List<SfCargoDetail>? CargoDetails { get; set; }
    
    [JsonProperty("orderId")]
    public string OrderId { get; set; } = string.Empty;
}

public class SfContact
{
    [JsonProperty("contact")]
    public string Contact { get; set; } = string.Empty;
    
    [JsonProperty("tel")]
    public string Tel { get; set; } = string.Empty;
    
    [JsonProperty("address")]
    public string Address { get; set; } = string.Empty;
    
    [JsonProperty("province")]
    public string Province { get; set; } = string.Empty;
    
    [JsonProperty("city")]
    public string City { get; set; } = string.Empty;
    
    /// <summary>
    /// Filled from District in SenderConfig or Order.
    /// </summary>
    [JsonProperty("county")]
    public string County { get; set; } = string.Empty;
}

public class SfCargoDetail
{
    [JsonProperty("name")]
    public string Name { get; set; } = string.Empty;
    
    /// <summary>
    /// These defaults apply only when a caller leaves the values unset; SfService sets both
    /// explicitly.
    /// </summary>
    [JsonProperty("count")]
    public int Count { get; set; } = 1;
    
    [JsonProperty("weight")]
    public decimal Weight { get; set; } = 0.5m;
}

public class SfWaybillResponse
{
    /// <summary>
    /// A string code; SfService compares it to "A1000" and treats any other value as failure.
    /// </summary>
    [JsonProperty("apiResultCode")]
    public string? ApiResultCode { get; set; }
    
    [JsonProperty("apiResultData")]
    public SfWaybillData? ApiResultData { get; set; }
    
    [JsonProperty("apiErrorMsg")]
    public string? ApiErrorMsg { get; set; }
}

public class SfWaybillData
{
    /// <summary>
    /// SfService reads only the first entry, and a null or empty list counts as failure even with a
    /// success code.
    /// </summary>
    [JsonProperty("waybillNoInfoList")]
    public List<SfWaybillInfo>? WaybillNoInfoList { get; set; }
}

public class SfWaybillInfo
{
    [JsonProperty("waybillNo")]
    public string WaybillNo { get; set; } = string.Empty;
    
    [JsonProperty("orderId")]
    public string OrderId { get; set; } = string.Empty;
}
