
/*
 * Holds one SetJobUCO instance in a static field that the whole process shares.
 */
namespace Selmeria.Device.Swift
{
    public class SwiftGlobalValues
    {
        public SwiftGlobalValues() { }
        public static SetJobUCO setJobUCO = new SetJobUCO();
    }
}
