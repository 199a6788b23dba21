using Selmeria.Device.TPEInformation;

namespace Selmeria.Device.Scanning
{
    /// <summary>
    /// Unlocks found device servers with one account: logs in through DSCI.dll or sdsci.dll, or
    /// sets the account as the first account of a new device (sdsci.dll, with its password
    /// policy and time zone). An unlocked device keeps the account for later operations. Each
    /// result has a negative code when the device could not be unlocked.
    /// </summary>
    public class DsUnlock
    {
        public DsScanDeviceBehavior.UnlockCallBack _unlockCallBack { get; set; }

        private readonly string username;
        private readonly string password;
        private readonly string timeZoneId;

        public DsUnlock(string username, string password, string timeZoneId)
        {
            this.username = username;
            this.password = password;
            this.timeZoneId = timeZoneId;
        }

        public IDDUnlockResponse UnlockDevice(List<IDDDeviceAddress> deviceAddressList)
        {
            var response = new IDDUnlockResponse { data = new IDDUnlockResponseResult { result = new List<IDDUnlockResultSchema>() } };
            var operationStatusList = new List<IDDDeviceOperationStatus>();
            foreach (IDDDeviceAddress deviceAddress in deviceAddressList ?? new List<IDDDeviceAddress>())
            {
                int index = DsList.GetIndexByDeviceAddress(deviceAddress);
                var operationStatus = new IDDDeviceOperationStatus
                {
                    ipAddress = deviceAddress.ipAddress,
                    macAddress = deviceAddress.macAddress,
                    status = "running",
                    lastUpdatedTime = DateTime.UtcNow.ToString("o"),
                    message = new IDDDeviceOperationStatusMessage { key = "UNLOCK_RUNNING", value = "Unlocking the device." }
                };
                if (index >= 0)
                {
                    operationStatus.modelName = DsList.OneInfoList[index].modelName;
                    operationStatus.serverName = DsList.OneInfoList[index].serverName;
                }
                operationStatusList.Add(operationStatus);
                _unlockCallBack?.Invoke("JOB_STATUS", "running", operationStatusList);

                var result = new IDDUnlockResultSchema { ipAddress = deviceAddress.ipAddress, macAddress = deviceAddress.macAddress };
                if (index < 0)
                {
                    result.code = -1;
                    result.message = "The device is not in the device list. Please search again.";
                }
                else
                {
                    result.code = Unlock(DsList.OneInfoList[index], out string message);
                    result.message = message;
                    var deviceInfoList = new List<IDDDeviceInfo>();
                    DsList.getIDDDeviceInfoList(new List<DsList.DsOneInfo> { DsList.OneInfoList[index] }, ref deviceInfoList);
                    result.deviceInformation = deviceInfoList.FirstOrDefault();
                }
                response.data.result.Add(result);

                operationStatus.status = result.code < 0 ? "failed" : "succeed";
                operationStatus.lastUpdatedTime = DateTime.UtcNow.ToString("o");
                operationStatus.message = new IDDDeviceOperationStatusMessage { key = result.code < 0 ? "UNLOCK_FAILED" : "UNLOCK_SUCCEED", value = result.message };
                _unlockCallBack?.Invoke("JOB_STATUS", "complete", operationStatusList);
            }
            return response;
        }

        private int Unlock(DsList.DsOneInfo oneInfo, out string message)
        {
            int code;
            if (oneInfo.suppInfo.dsci_type == DsList.DSCI_TYPE_SDSCI)
            {
                if ((oneInfo.flag & DsList.FG_SET_DEF_ACC) != 0)
                {
                    var strength = new SDSCI.PASSWORD_STRENGTH();
                    code = SDSCI.sdsc_GetDefaultPasswordStrength(oneInfo.ds_handle, ref strength);
                    if (code == SDSCI.SDSC_OK && SDSCI.policyCheck(password, strength) != 0)
                    {
                        message = "The password does not meet the password policy of the device.";
                        return -1;
                    }
                    var account = new SDSCI.DEFAULT_ACCOUNT { username = username, password = password, timeZoneId = timeZoneId ?? "" };
                    var accountResponse = new SDSCI.DEFAULT_ACCOUNT_RESPONSE();
                    code = SDSCI.sdsc_SetDefaultAccount(oneInfo.ds_handle, account, ref accountResponse);
                }
                else
                {
                    var login = new SDSCI.LOGIN { username = username, password = password };
                    var loginResponse = new SDSCI.LOGIN_RESPONSE();
                    code = SDSCI.sdsc_Login(oneInfo.ds_handle, login, ref loginResponse);
                }
                code = code == SDSCI.SDSC_OK ? 0 : Math.Min(code, -1);
            }
            else
            {
                code = DSCI.dsc_Login_Express(oneInfo.ds_handle, username, password);
                code = code == DSCI.DSC_OK ? 0 : Math.Min(code, -1);
            }

            if (code == 0)
            {
                oneInfo.userName = username;
                oneInfo.password = password;
                oneInfo.flag = (oneInfo.flag | DsList.FG_UNLOCKED | DsList.FG_LOGIN_OK) & ~(DsList.FG_SET_DEF_ACC | DsList.FG_AUTO_LOCKOUT | DsList.FG_LOGINFAILED);
                message = "Unlocked.";
            }
            else
            {
                oneInfo.flag |= DsList.FG_LOGINFAILED;
                message = "The account or password is not correct.";
            }
            return code;
        }
    }
}
