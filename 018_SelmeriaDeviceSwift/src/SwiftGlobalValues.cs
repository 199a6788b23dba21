using Selmeria.Device.Common;
using static Selmeria.Device.Common.BackupToPC;

namespace Selmeria.Device.Swift
{
    public class SwiftGlobalValues
    {
        public SwiftGlobalValues() { }
        public static SetJobUCO setJobUCO = new SetJobUCO();
    }
}
