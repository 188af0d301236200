namespace Oblatix.ManicTime.Server.SharedReports;

public class SharedReport
{
    public int Id { get; set; }
    public string Hash { get; set; } = "";
    public string Name { get; set; } = "";
    public string[] TagCombinations { get; set; } = [];
    public int BillableFilterType { get; set; }
}
