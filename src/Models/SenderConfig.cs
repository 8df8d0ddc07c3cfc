/*
 * Fixed sender details; SfService copies each field into the request's sender contact, with
 * District becoming county.
 */
namespace DouyinLogistics.API.Models;

public class SenderConfig
{
    public string Name { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string Province { get; set; } = string.Empty;
    public string City { get; set; } = string.Empty;
    public string District { get; set; } = string.Empty;
}
