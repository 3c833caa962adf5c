/// <summary>
/// Holds family, type, MasterFormat and description as settable strings.
/// </summary>
public class RevitItem
{
    public string MasterFormat { get; set; }
    public string Family { get; set; }
    public string Type { get; set; }
    public string Description { get; set; }
}
