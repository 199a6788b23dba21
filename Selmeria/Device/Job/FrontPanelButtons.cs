/*
 * Front-panel button settings. ButtonsDataItem describes one button, ButtonsRoot pairs a count
 * with a list of them, and ButtonsReturn pairs a count with a single item rather than a list.
 */
using System.Collections.Generic;

namespace Selmeria.Device.Job
{
    public class ButtonsDataItem
    {
        public bool enable { get; set; }
        public string name { get; set; }
        public string action { get; set; }
        public string customScriptFileName { get; set; }
        public string customScriptFileContent { get; set; }
    }

    public class ButtonsRoot
    {
        public int count { get; set; }
        public List<ButtonsDataItem> data { get; set; }
    }

    public class ButtonsReturn
    {
        public int count { get; set; }
        public ButtonsDataItem data { get; set; }
    }
}
