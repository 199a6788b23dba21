using System.Collections.Generic;

namespace Selmeria.Utility
{
    /// <summary>
    /// Partition item contains name and display name and available space.
    /// </summary>
    public class PartitionItem
    {
        /// <summary>
        /// Partition name, e.g. mtdblock9, sda1, mmcblk2p1.
        /// <remarks>
        /// NOTE: In SC-* models the mounted partition shall be deterimined by cat /proc/partitions. E.g., the following output indicates both mmcblk2p1 and mmcblk2p2 are mounted.
        /// ~# cat /proc/partitions
        ///  major minor  #blocks  name
        ///    179     0   58163200 mmcblk2
        ///    179     1       8192 mmcblk2p1
        ///    179     2    8126464 mmcblk2p2
        /// </remarks>
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// Partition display name, e.g. mtdblock9, sda1, mmcblk2p1(eMMC).
        /// <remarks>
        /// NOTE: The /dev/mmcblkXp1 is NO BLOCKED(160 MB) on SC-* models. Besides, in SC-* models the the mounted partition shall be deterimined by cat /proc/partitions
        /// </remarks>
        /// </summary>
        public string displayName { get; set; }
        /// <summary>
        /// Partition available space.
        /// <remarks>
        /// This info is only available when PartitionOption.isIncludePartitionInfo is true.<br/>
        /// </remarks>
        /// </summary>
        public string availableSpace { get; set; }

        /// <summary>
        /// Clone this item.
        /// </summary>
        /// <returns>New Copy</returns>
        public PartitionItem Clone()
        {
            var copy = this.MemberwiseClone() as PartitionItem;

            return copy!;
        }
    }

    /// <summary>
    /// The returned partition list.
    /// </summary>
    public class PartitionOptions
    {
        /// <summary>
        /// List of eMMC partitions.
        /// </summary>
        public List<PartitionItem>? eMMC { get; set; }

        /// <summary>
        /// List of USB partitions.
        /// </summary>
        public List<PartitionItem>? USB { get; set; }

        /// <summary>
        /// List of SD partitions.
        /// </summary>
        public List<PartitionItem>? SD { get; set; }

        /// <summary>
        /// Clone this item.
        /// </summary>
        /// <returns>New Copy</returns>
        public PartitionOptions Clone()
        {
            var copy = this.MemberwiseClone() as PartitionOptions;

            if (this.eMMC != null) {
                copy!.eMMC = new List<PartitionItem>(this.eMMC.Count);
                foreach (var item in this.eMMC) {
                    copy!.eMMC.Add(item.Clone());
                }
            }

            if (this.USB != null) {
                copy!.USB = new List<PartitionItem>(this.USB.Count);
                foreach (var item in this.USB) {
                    copy!.USB.Add(item.Clone());
                }
            }

            if (this.SD != null) {
                copy!.SD = new List<PartitionItem>(this.SD.Count);
                foreach (var item in this.SD) {
                    copy!.SD.Add(item.Clone());
                }
            }

            return copy!;
        }
    }

    /// <summary>
    /// The returned partition list.
    /// </summary>
    public class ErrorPartitionList
    {
        public List<string>? data { get; set; }
    }
}
