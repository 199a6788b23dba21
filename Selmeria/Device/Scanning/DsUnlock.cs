/*
 * Unlocks a requested list of device addresses one at a time, in order, and answers one result per
 * address in the same order. Each address is looked up in DsList; a found device goes through
 * Unlock, which picks the library call from the device's type and flags and, on success, stores
 * the account and updates the flags. Progress goes to the optional callback as one growing status
 * list: "start", then before and after each device, with "complete" sent after the last device or
 * at once for an empty list.
 */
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
        /// <summary>
        /// Optional; every call passes "JOB_STATUS", a phase and the same list object, so earlier
        /// entries show their final state.
        /// </summary>
        public DsScanDeviceBehavior.UnlockCallBack _unlockCallBack { get; set; }

        private readonly string username;
        private readonly string password;
        private readonly string timeZoneId;

        public DsUnlock(string username, string password, string timeZoneId)
        {
            // Null arguments become empty strings, so the library calls and the stored account
            // always get a string.
            this.username = username ?? "";
            this.password = password ?? "";
            this.timeZoneId = timeZoneId ?? "";
        }

        public IDDUnlockResponse UnlockDevice(List<IDDDeviceAddress> deviceAddressList)
        {
            IDDUnlockResponse response = new IDDUnlockResponse() { data = new IDDUnlockResponseResult() { result = new List<IDDUnlockResultSchema>() } };
            List<IDDDeviceOperationStatus> operationStatusList = new List<IDDDeviceOperationStatus>();
            // A null list is handled as empty: the callback gets "start" and then "complete".
            deviceAddressList = deviceAddressList ?? new List<IDDDeviceAddress>();

            _unlockCallBack?.Invoke("JOB_STATUS", "start", operationStatusList);

            for (int i = 0; i < deviceAddressList.Count; i++)
            {
                IDDDeviceAddress deviceAddress = deviceAddressList[i];
                // A negative index means the address is not in DsList; the result then gets
                // DSC_FAIL and no library call is made.
                int index = DsList.GetIndexByDeviceAddress(deviceAddress);
                DsList.DsOneInfo dsOneInfo = index >= 0 ? DsList.OneInfoList[index] : null;

                IDDDeviceOperationStatus operationStatus = CreateDeviceOperationStatus(deviceAddress, dsOneInfo, "running", "CMD_UNLOCK_PROCESS", "Unlock - Processing");
                // Added before the unlock so the "running" callback already shows the device as
                // processing.
                operationStatusList.Add(operationStatus);
                _unlockCallBack?.Invoke("JOB_STATUS", "running", operationStatusList);

                IDDUnlockResultSchema result = new IDDUnlockResultSchema() { ipAddress = deviceAddress.ipAddress, macAddress = deviceAddress.macAddress };
                string key;
                string message;
                if (dsOneInfo == null)
                {
                    result.code = DSCI.DSC_FAIL;
                    key = "CMD_UNLOCK_NOT_FOUND";
                    message = "Unlock - The device is not in the device list. Please search again.";
                }
                else
                {
                    result.code = Unlock(dsOneInfo, out key, out message);
                    List<IDDDeviceInfo> deviceInfoList = new List<IDDDeviceInfo>();
                    // The device information is read after Unlock, so it reflects the flags just
                    // changed.
                    DsList.getIDDDeviceInfoList(new List<DsList.DsOneInfo>() { dsOneInfo }, ref deviceInfoList);
                    result.deviceInformation = deviceInfoList.FirstOrDefault();
                }
                result.message = message;
                response.data.result.Add(result);

                // The code's sign alone decides the status, so a policy failure code also counts
                // as failed.
                operationStatus.status = result.code < 0 ? "failed" : "succeed";
                operationStatus.lastUpdatedTime = DateTime.UtcNow.ToString("o");
                operationStatus.message.key = key;
                operationStatus.message.value = message;
                // For three addresses the callback sees start, then running and running for each
                // of the first two, then running and complete for the third: seven calls in all.
                _unlockCallBack?.Invoke("JOB_STATUS", i == deviceAddressList.Count - 1 ? "complete" : "running", operationStatusList);
            }

            if (deviceAddressList.Count == 0)
            {
                _unlockCallBack?.Invoke("JOB_STATUS", "complete", operationStatusList);
            }
            return response;
        }

        private IDDDeviceOperationStatus CreateDeviceOperationStatus(IDDDeviceAddress deviceAddress, DsList.DsOneInfo dsOneInfo, string status, string key, string value)
        {
            IDDDeviceOperationStatus operationStatus = new IDDDeviceOperationStatus() { message = new IDDDeviceOperationStatusMessage() };
            operationStatus.ipAddress = deviceAddress.ipAddress;
            operationStatus.macAddress = deviceAddress.macAddress;
            operationStatus.modelName = dsOneInfo != null ? dsOneInfo.modelName : "";
            operationStatus.serverName = dsOneInfo != null ? dsOneInfo.serverName : "";
            operationStatus.status = status;
            operationStatus.lastUpdatedTime = DateTime.UtcNow.ToString("o");
            operationStatus.message.key = key;
            operationStatus.message.value = value;
            return operationStatus;
        }

        // Returns the library's code: 1 when the device is unlocked, negative otherwise.
        private int Unlock(DsList.DsOneInfo dsOneInfo, out string key, out string message)
        {
            int returnCode;
            try
            {
                // sdsci.dll devices get either the first-account or the login path depending on
                // FG_SET_DEF_ACC; every other device logs in through DSCI.dll.
                if (dsOneInfo.suppInfo.dsci_type == DsList.DSCI_TYPE_SDSCI)
                {
                    if ((dsOneInfo.flag & DsList.FG_SET_DEF_ACC) != 0)
                    {
                        // New device: the account becomes its first account, if the password meets the device's policy.
                        SDSCI.PASSWORD_STRENGTH strength = new SDSCI.PASSWORD_STRENGTH();
                        returnCode = SDSCI.sdsc_GetDefaultPasswordStrength(dsOneInfo.ds_handle, ref strength);
                        // When the device's password strength cannot be read, the policy check is
                        // skipped and the account is set anyway.
                        if (returnCode == SDSCI.SDSC_OK)
                        {
                            int policy = SDSCI.policyCheck(password, strength);
                            // A policy failure is returned as the result code before anything is
                            // sent to the device, leaving its flags unchanged.
                            if (policy != 0)
                            {
                                key = "CMD_UNLOCK_PASSWORD_POLICY";
                                message = PolicyMessage(policy, strength);
                                return policy;
                            }
                        }
                        else
                        {
                            Console.WriteLine("sdsc_GetDefaultPasswordStrength failed returnCode = {0}", returnCode);
                        }

                        SDSCI.DEFAULT_ACCOUNT account = new SDSCI.DEFAULT_ACCOUNT();
                        SDSCI.DEFAULT_ACCOUNT_RESPONSE accountResponse = new SDSCI.DEFAULT_ACCOUNT_RESPONSE();
                        account.username = username;
                        account.password = password;
                        account.timeZoneId = timeZoneId;
                        // The code returned by this call alone decides success below.
                        returnCode = SDSCI.sdsc_SetDefaultAccount(dsOneInfo.ds_handle, account, ref accountResponse);
                        if (returnCode != SDSCI.SDSC_OK)
                        {
                            Console.WriteLine("sdsc_SetDefaultAccount failed returnCode = {0}", returnCode);
                        }
                    }
                    else
                    {
                        SDSCI.LOGIN login = new SDSCI.LOGIN();
                        SDSCI.LOGIN_RESPONSE loginResponse = new SDSCI.LOGIN_RESPONSE();
                        login.username = username;
                        login.password = password;
                        returnCode = SDSCI.sdsc_Login(dsOneInfo.ds_handle, login, ref loginResponse);
                        if (returnCode != SDSCI.SDSC_OK)
                        {
                            Console.WriteLine("sdsc_Login failed returnCode = {0}", returnCode);
                        }
                    }
                }
                else
                {
                    returnCode = DSCI.dsc_Login_Express(dsOneInfo.ds_handle, username, password);
                    if (returnCode != DSCI.DSC_OK)
                    {
                        Console.WriteLine("dsc_Login_Express failed returnCode = {0}", returnCode);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception gives DSC_FAIL with CMD_UNLOCK_FAIL, without touching the device's
                // flags or account.
                Selmeria.Device.TPEInformation.Setting.logger.LogEvent("DsUnlock Error : {0}", ex);
                key = "CMD_UNLOCK_FAIL";
                message = "Unlock - Unknown error occured. Please retry.";
                return DSCI.DSC_FAIL;
            }

            // DSC_OK and SDSC_OK are both 1
            if (returnCode == DSCI.DSC_OK)
            {
                // The account is kept on the device for later operations. FG_SET_DEF_ACC is
                // cleared, so a later unlock of this device takes the login path instead of
                // setting a first account again.
                dsOneInfo.userName = username;
                dsOneInfo.password = password;
                dsOneInfo.flag = (dsOneInfo.flag | DsList.FG_UNLOCKED | DsList.FG_LOGIN_OK) & ~(DsList.FG_LOGINFAILED | DsList.FG_AUTO_LOCKOUT | DsList.FG_SET_DEF_ACC);
                key = "CMD_UNLOCK_OK";
                message = "Unlock - Succeeded";
                return returnCode;
            }

            // A failed unlock clears FG_LOGIN_OK and sets FG_LOGINFAILED and keeps the other
            // flags. A negative code is passed on as it is; any other code that is not OK is
            // replaced by DSC_FAIL.
            dsOneInfo.flag = (dsOneInfo.flag | DsList.FG_LOGINFAILED) & ~DsList.FG_LOGIN_OK;
            key = "CMD_UNLOCK_FAIL";
            message = "Unlock - The account or password is not correct.";
            return returnCode < 0 ? returnCode : DSCI.DSC_FAIL;
        }

        private static string PolicyMessage(int policy, SDSCI.PASSWORD_STRENGTH strength)
        {
            // A -1 result names the minimum from the device's policy, for example 8 gives "at
            // least 8 characters"; every code other than -1, -2 and -3 gets the special character
            // message.
            switch (policy)
            {
                case -1:
                    return "Unlock - The password must have at least " + strength.password_min_len + " characters.";
                case -2:
                    return "Unlock - The password must contain upper and lower case letters.";
                case -3:
                    return "Unlock - The password must contain at least one digit.";
                default:
                    return "Unlock - The password must contain at least one special character.";
            }
        }
    }
}
