/*
 * Pairs the inherited device IP list with one non-null Ethernet object.
 */
namespace Selmeria.Utility;

public class EthernetOfJobs : AbstractJobs
{
    public Ethernet ethernet { get; set; } = null!;
}
