/*
 * Wraps DIODataItem entries with a count that is set separately from the list.
 */
using Microsoft.AspNetCore.Http.Features;
using System.Collections.Generic;

namespace Selmeria.Device.Job
{
    public class DIORoot
    {
        public int count { get; set; }
        public List<DIODataItem> data { get; set;} 
    }
}
