/*
 * Describes the digital I/O choices on offer: state, event and hook-name options, each split into
 * input and output lists, plus a list of direction options. Every list and nested object starts
 * out empty, so a fresh instance can be filled in without creating anything first.
 */
using System.Collections.Generic;

namespace Selmeria.Device.Job
{
    public class StateOptions
    {
        public List<string> input { get; set; } = new List<string>();
        public List<string> output { get; set; } = new List<string>();
    }

    public class EventOptions
    {
        public List<string> input { get; set; } = new List<string>();
        public List<string> output { get; set; } = new List<string>();
    }

    public class HookNameOptions
    {
        public List<string> input { get; set; } = new List<string>();
        public List<string> output { get; set; } = new List<string>();
    }

    public class DIOCapabilities
    {
        public StateOptions stateOptions { get; set; } = new StateOptions();
        public EventOptions eventOptions { get; set; } = new EventOptions();
        /// <summary>
        /// Direction choices are one flat list, not split into input and output.
        /// </summary>
        public List<string> directionOptions { get; set; } = new List<string>();
        public HookNameOptions hookNameOptions { get; set; } = new HookNameOptions();
    }
}
