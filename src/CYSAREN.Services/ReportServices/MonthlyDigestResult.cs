/*
 * Holds the counts of accounts considered and emails sent, an optional error message, and a
 * warnings list that starts empty and can only be appended to, not replaced.
 */
namespace CYSAREN.Services.ReportServices;

public sealed class MonthlyDigestResult
{
    public int      AccountsConsidered { get; set; }
    public int      EmailsSent         { get; set; }
    public string?  Error              { get; set; }
    public List<string> Warnings       { get; } = new();
}
