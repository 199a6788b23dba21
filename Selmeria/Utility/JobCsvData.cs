/*
 * Holds a file path and a plan ID string pair.
 */
namespace Selmeria.Utility;

public class JobCsvData
{
    public string filePath { get; set; }
    public string planId { get; set; }
}
