/*
 * Holds one switch, enable, which stays false until set.
 */
namespace Selmeria.Device.Job
{
    public class Edge
    {
        public bool enable { get; set; } = false;
    }
}
