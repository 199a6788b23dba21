/*
 * Lists allowed button action names, starting empty rather than null.
 */
using System.Collections.Generic;

namespace Selmeria.Device.Job
{
    public class ButtonsCapabilities
    {
        public List<string> actionOptions { get; set; } = new List<string>();
    }

}
