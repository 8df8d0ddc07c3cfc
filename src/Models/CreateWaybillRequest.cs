/*
 * Request body with one phone field, bound by System.Text.Json under the key "manualPhone".
 */
using System.Text.Json.Serialization;

namespace DouyinLogistics.API.Models;

public class CreateWaybillRequest
{
    [JsonPropertyName("manualPhone")]
    public string ManualPhone { get; set; } = null!;
}
