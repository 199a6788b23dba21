/*
 * Sends a locate on or off request to one device, using its entry in the shared DsList table for
 * the handle and stored credentials. The entry's dsci_type picks one of two control APIs. On the
 * DC path the method logs in, refuses camera models that lack the encoder flag, calls dsc_Locate
 * with 1 or 0, and then logs out. On the SDC path it logs in and sends a SET_LOCATE request.
 */
using System;
using Selmeria.Device.TPEInformation;

namespace Selmeria.Device.Control;

public class DsLocateBehavior {
    public DsLocateBehavior()
    {

    }

    /// <summary>
    /// Returns -1 on any login or locate failure and 1 otherwise. Only the SDC path writes message,
    /// so on the DC path the caller's string is left unchanged.
    /// </summary>
    public int Locate(bool locateOption, IDDDeviceAddress deviceAddress, ref string message)
    {
        int idx = 0;
        // Both paths below read their handle and credentials from the entry at idx.
        idx = DsList.GetIndexByDeviceAddress(deviceAddress);
        switch(Selmeria.Device.TPEInformation.DsList.OneInfoList[idx].suppInfo.dsci_type){
            case (int)DCDSType.DC_TYPE:
            int ret;
            uint modelFlag;
            modelFlag = DsIDMap.GetModelFlag(
                DsList.OneInfoList[idx].suppInfo.dsinfo, 
                DsList.OneInfoList[idx].ds_info.apid, 
                DsList.OneInfoList[idx].ds_info.hwid);
            ret = DSCI.dsc_Login_Express(
                DsList.OneInfoList[idx].ds_handle,
                DsList.OneInfoList[idx].userName,
                DsList.OneInfoList[idx].password);
            if(ret != (int)EventStruct.DSCE_SUCCEED){
                return -1;
            }
            
            // A device flagged as a camera but not as an encoder is refused after a successful
            // login, so the session is closed before returning -1.
            if((modelFlag & (uint)DeviceType.DEV_TPE_IS_CAM) != 0 && 
                (modelFlag & (uint)DeviceType.DEV_TPE_IS_ENCORDER) == 0){
                DSCI.dsc_Logout(
                    DsList.OneInfoList[idx].ds_handle);
                return -1;//not support this device
            }
            if(locateOption){
                ret = DSCI.dsc_Locate(DsList.OneInfoList[idx].ds_handle, 1);}
            else{
                ret = DSCI.dsc_Locate(DsList.OneInfoList[idx].ds_handle, 0);}
            // Logout runs whatever dsc_Locate returned, so its result is checked only afterward.
            DSCI.dsc_Logout(
                DsList.OneInfoList[idx].ds_handle);
            if(ret != (int)EventStruct.DSCE_SUCCEED){
                return -1;
            }
            break;

            case (int)DCDSType.SDC_TYPE:
            int sdstatus;
            SDSCI.LOGIN loginInfo = new SDSCI.LOGIN();
            SDSCI.LOGIN_RESPONSE loginInfoResponse = new SDSCI.LOGIN_RESPONSE();
            loginInfo.username = DsList.OneInfoList[idx].userName;
            loginInfo.password = DsList.OneInfoList[idx].password;
            sdstatus = SDSCI.sdsc_Login(
                DsList.OneInfoList[idx].ds_handle,
                loginInfo,
                ref loginInfoResponse);
            if(sdstatus != (int)EventStruct.DSCE_SUCCEED){
                Console.WriteLine("sdsc_Login failed returnCode = {0}", sdstatus);
                message = "Failed";
                return -1;}
            SDSCI.SET_LOCATE Locate = new SDSCI.SET_LOCATE();
            SDSCI.SET_LOCATE_RESPONSE LocateResponse = new SDSCI.SET_LOCATE_RESPONSE();
            if(locateOption){
                // locateOption true maps to IS_LOCATE_LAN and false maps to IS_LOCATE_CLOSE.
                Locate.locate_option = (int)SDSCI.LOCATE_OPTION_TYPE.IS_LOCATE_LAN;}
            else{
                Locate.locate_option = (int)SDSCI.LOCATE_OPTION_TYPE.IS_LOCATE_CLOSE;}
            Locate.duration = 0;
            sdstatus = SDSCI.sdsc_SetLocate(
                DsList.OneInfoList[idx].ds_handle,
                Locate,
                ref LocateResponse);
            if(sdstatus != (int)EventStruct.DSCE_SUCCEED){
                message = "Failed";
                return -1;
            }
            message = "Succeed";
            break;
            default:
            // Any type other than DC or SDC returns 1 without contacting the device.
            return 1;//nothing happened
        }
        return 1;//Locate is sucessful
    }
}
