/*
 * Upgrade strategy: PrepareTask runs once before workers start, and ExecuteConfigTask runs per
 * device, with 200 meaning success.
 */
using Selmeria.Device.Job;
using Selmeria.Utility;
using System.Collections.Generic;

namespace Selmeria.Device.SystemUpgrade {
  public interface ISettingSystemUpgradeBehavior
  {
    void PrepareTask(List<int> deviceIndexList, JobStatus jobStatus);
    void GetPayloadItem(object payload);
    int ExecuteConfigTask(JobStatus jobStatus, int deviceIndex, DeviceInfo deviceInfo);
  }
}
