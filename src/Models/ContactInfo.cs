/*
 * Plain holder for one party's name, phone and address parts; every string starts empty rather
 * than null, so readers need no null checks.
 */
namespace DouyinLogistics.API.Models;

public class ContactInfo
{
    public string Name { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string Province { get; set; } = string.Empty;
    public string City { get; set; } = string.Empty;
    public string District { get; set; } = string.Empty;
}
