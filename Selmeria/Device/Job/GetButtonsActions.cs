/*
 * Wraps ButtonData entries with a count that is kept apart from the list.
 */
using System.Collections.Generic;

namespace Selmeria.Device.Job
{
    public class GetButtonsActions
    {
        public int count { get; set; }
        public List<ButtonData> data { get; set; }
    }
}
