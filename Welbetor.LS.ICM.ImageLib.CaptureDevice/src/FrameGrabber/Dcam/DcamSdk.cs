/*
 * Static front end over the DCAM interface that the wrapper calls by handle. DcamInit must run
 * first: it picks the IPC or in-process IDcamAPI, initializes the driver and yields the device
 * count. DcamOpen turns a device index into a handle and creates that handle's DcamWaitHandler;
 * DcamClose disposes it and drops the handle's bookkeeping. Most driver calls go through the
 * provider's FunctionExecutor. Nearly every call stores its DCAMERR in Results under the handle,
 * so DcamGetLastError reports the outcome of the most recent recorded call on that handle.
 */
namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.Dcam
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.Common;

    internal static class DcamSdk
    {
        /// <summary>
        /// Holds the last result per handle. IntPtr.Zero holds the outcome of DcamInit and of
        /// failed opens, which have no handle yet. Reading a handle with no entry throws
        /// KeyNotFoundException.
        /// </summary>
        private static Dictionary<IntPtr, DCAMERR> Results { get; set; } = new Dictionary<IntPtr, DCAMERR>();
        /// <summary>
        /// Holds one wait handler per open handle, created in DcamOpen and removed in DcamClose;
        /// DcamWait needs the entry to exist.
        /// </summary>
        private static Dictionary<IntPtr, DcamWaitHandler> WaitHandels { get; set; } = new Dictionary<IntPtr, DcamWaitHandler>();

        private static FunctionExecutor<DCAMERR> Executor => Provider.Instance.FunctionExecutor;

        /// <summary>
        /// Reflects the choice made on the first DcamInit; later calls do not change it.
        /// </summary>
        public static bool IsIPC { get; private set; }
        internal static IDcamAPI DcamAPI { get; set; }

        public static bool DcamInit(ref int iDeviceCount, bool isIPC, int maxImageByte)
        {
            InitDcamAPI(isIPC, maxImageByte);
            var result = DCAMERR.NONE;
            var param = new DCAMAPI_INIT(0);
            // The lambda writes into the locals result and param, which are read back once Invoke
            // returns; the first lambda is a condition on the provider status handed to the
            // executor with the call.
            Executor.Invoke(() => Provider.Instance.Status == Provider.DcamStatus.Init, () => result = DcamAPI.DcamAPI_Init(ref param));
            // The device count is copied even when the call failed, so check the returned flag
            // first.
            iDeviceCount = param.iDeviceCount;
            return (Results[IntPtr.Zero] = result).Success();
        }

        /// <summary>
        /// Only the first call creates the interface and fixes isIPC and maxImageByte. Later calls
        /// ignore both arguments and only restart an existing interface that reports no connection.
        /// </summary>
        private static void InitDcamAPI(bool isIPC, int maxImageByte)
        {
            if (DcamAPI == null)
            {
                IsIPC = isIPC;
                DcamAPI = isIPC ? (IDcamAPI)new DcamAPIIPC(maxImageByte)
                                : (IDcamAPI)new DcamAPILib();
            }
            else
            {
                if (!DcamAPI.IsConnect())
                {
                    DcamAPI.Restart();
                }
            }
        }

        public static bool DcamUninit()
        {
            var result = DCAMERR.NONE;
            Executor.Invoke(() => result = DcamAPI.DcamAPI_Uninit());
            return result.Success();
        }

        /// <summary>
        /// Calls the driver directly rather than through the executor, and does not record the
        /// result in Results.
        /// </summary>
        public static bool DcamUninit2()
        {
            return DcamAPI.DcamAPI_Uninit().Success();
        }

        public static bool DcamOpen(ref IntPtr handle, int iCamera)
        {
            var result = DCAMERR.NONE;
            var param = new DCAMDEV_OPEN(iCamera);
            Executor.Invoke(() => result = DcamAPI.DcamDev_Open(ref param));

            // With no handle yet, the failure is recorded under IntPtr.Zero and the caller's
            // handle is left unchanged.
            if (result.Failed())
            {
                Results[IntPtr.Zero] = result;
                return false;
            }

            handle = param.hdcam;

            // By this point the handle is assigned and the device is open; the returned flag now
            // reflects the new wait handler's LastError.
            Executor.Invoke(() =>
            {
                WaitHandels[param.hdcam] = new DcamWaitHandler(param.hdcam);
                return result = WaitHandels[param.hdcam].LastError;
            });

            return (Results[handle] = result).Success();
        }


        public static bool DcamClose(IntPtr handle)
        {
            var result = DCAMERR.NONE;
            // The wait handler is disposed before the device is closed, inside the same executor
            // call.
            Executor.Invoke(() =>
            {
                WaitHandels[handle]?.Dispose();
                result = DcamAPI.DcamDev_Close(handle);
                return result;
            });
            // Both entries are dropped whatever the close result, so DcamGetLastError on this
            // handle throws afterwards.
            WaitHandels.Remove(handle);
            Results.Remove(handle);
            return result.Success();
        }

        //--------------------------------------
        // dcambuf_alloc() 相当
        //--------------------------------------
        /// <summary>
        /// dcambuf_alloc()相当
        /// 指定した枚数のフレームを確保します。
        /// 
        /// ドライバ呼び出し後、DCAMERRにより、終了確認する必要があります。
        /// 
        /// DCAMERR of DCAMERR_NOTREADY	   デバイスが開始していない
        /// DCAMERR_NOTSTABLE	   デバイスが安定していないのでキャプチャ画像の取得に失敗した
        /// DCAMERR_NOTIMPLEMENT	デバイス不正
        /// DCAMERR_ALLOCMEMORY	指定したワークバッファ数が有効な値ではない
        // </summary>
        // <param name="pHandle">
        ///  hdcam(DCAMIMG_OPENの時はhhdr)
        /// </param>
        /// <param name="iFrames">
        /// ワークバッファ数
        /// </param>
        /// 
        /// <returns>
        /// 成功した場合は、TRUEを返します。
        /// </returns>
        public static bool DcamAllocFrame(IntPtr handle, int framecount)
        {
            var result = DCAMERR.NONE;
            Executor.Invoke(() => result = DcamAPI.DcamBuf_Alloc(handle, framecount));
            return (Results[handle] = result).Success();
        }

        public static bool DcamFreeFrame(IntPtr handle)
        {
            var result = DCAMERR.NONE;
            Executor.Invoke(() => result = DcamAPI.DcamBuf_Release(handle, 0));
            return (Results[handle] = result).Success();

        }

        /// <summary>
        /// Lockフレーム
        // </summary>
        /// <param name="deviceID"></param>
        /// <param name=""> キャプチャフレームを格納する構造体のポインタ</param>
        public static bool DcamLockFrame(IntPtr handle, ref DCAMBUF_FRAME frame)
        {
            // Lock, copy, transfer-info and fire-trigger calls go to the driver directly, not
            // through the executor, but still record their result.
            return (Results[handle] = DcamAPI.DcamBuf_LockFrame(handle, ref frame)).Success();
        }

        /// <summary>
        /// Copyフレーム
        /// 取得したフレームを直にメモリにコピーする
        // </summary>
        /// <param name="deviceID"></param>
        /// <param name=""> キャプチャフレームを格納する構造体のポインタ</param>
        public static bool DcamCopyFrame(IntPtr handle, ref DCAMBUF_FRAME frame)
        {
            return (Results[handle] = DcamAPI.DcamBuf_CopyFrame(handle, ref frame)).Success();
        }
        public static bool DcamCaptureTransferinfo(IntPtr handle, ref DCAMCAP_TRANSFERINFO param)
        {
            return (Results[handle] = DcamAPI.DcamCap_TransferInfo(handle, ref param)).Success();
        }




        /// <summary>
        /// 
        /// </summary>
        /// <param name="handle"></param>
        /// <param name="value">露光時間[秒]</param>
        /// <returns></returns>
        public static bool DcamSetExposureTime(IntPtr handle, double value)
        {
            return DcamSetPropValue(handle, DCAMIDPROP.EXPOSURETIME, value).Success();
        }

        public static bool DcamGetExposureTime(IntPtr handle, ref double value)
        {
            return DcamGetPropValue(handle, DCAMIDPROP.EXPOSURETIME, ref value).Success();
        }

        public static bool DcamSetTriggerMode(IntPtr handle, DCAM_TRIGMODE mode)
        {
            // The DCAM_TRIGMODE is converted to the driver's trigger-source value and passed as a
            // double, the type DcamSetPropValue takes.
            double value = (int)mode.Convert();
            return DcamSetPropValue(handle, DCAMIDPROP.TRIGGERSOURCE, value).Success();
        }

        public static bool DcamGetTriggerMode(IntPtr handle, ref DCAM_TRIGMODE mode)
        {
            double value = 0;
            // The returned code is ignored here; the check below reads the same value back from
            // Results, where DcamGetPropValue stored it.
            DcamGetPropValue(handle, DCAMIDPROP.TRIGGERSOURCE, ref value);
            if (Results[handle].Failed())
            {
                return false;
            }
            // The double is truncated to int, mapped onto DCAMPROP.TRIGGERSOURCE, then converted
            // back to DCAM_TRIGMODE; mode is only written on success.
            mode = ((DCAMPROP.TRIGGERSOURCE)Enum.ToObject(typeof(DCAMPROP.TRIGGERSOURCE),(int) value)).Convert();
            return true;
        }

        public static bool DcamSetBinning(IntPtr handle, int binning)
        {
            return DcamSetPropValue(handle, DCAMIDPROP.BINNING, binning).Success();
        }
        public static bool DcamSetROI(IntPtr handle, bool use, uint hPos, uint vPos, uint width, uint height)
        {
            var result = DCAMERR.NONE;
            Executor.Invoke(() =>
            {
                // Subarray mode is switched off first; when use is false or this step fails, the
                // method ends with the ROI disabled.
                result = DcamAPI.DcamProp_SetValue(handle, (int)DCAMIDPROP.SUBARRAYMODE, (int)DCAMPROP.MODE.OFF);
                if (!use || result.Failed()) return result;
                // All four setters run, since an array initializer evaluates every element, even
                // when an earlier one fails.
                var results = new[]
                {
                    DcamAPI.DcamProp_SetValue(handle, (int)DCAMIDPROP.SUBARRAYHPOS, hPos),
                    DcamAPI.DcamProp_SetValue(handle,(int)DCAMIDPROP.SUBARRAYVPOS, vPos),
                    DcamAPI.DcamProp_SetValue(handle,(int) DCAMIDPROP.SUBARRAYHSIZE, width),
                    DcamAPI.DcamProp_SetValue(handle, (int)DCAMIDPROP.SUBARRAYVSIZE, height)
                };
                // The first failing code wins. If none failed, FirstOrDefault yields the enum's
                // default value, and mode is turned back on only if that value counts as Success.
                result = results.FirstOrDefault(x => x.Failed());
                if (result.Success())
                {
                    result = DcamAPI.DcamProp_SetValue(handle, (int)DCAMIDPROP.SUBARRAYMODE, (int)DCAMPROP.MODE.ON);
                }
                return result;
            });
            return (Results[handle] = result).Success();
        }

        public static bool DcamSetReadOutSpeed(IntPtr handle, int speed)
        {
            return DcamSetPropValue(handle, DCAMIDPROP.READOUTSPEED, speed).Success();
        }


        /// <summary>
        /// DcamGetLastError()相当
        /// 最後に発生したエラーの引数で渡されるバッファにテキストを格納します。
        /// </summary>
        /// <param name="handle">
        /// DCAMデバイスのハンドル
        /// </param>
        /// <param name="sBuf">
        /// 最後に発生したエラーのテキストを受け取る変数
        /// </param>
        //--------------------------------------
        // DcamGetLastError() 相当
        //--------------------------------------
        public static DCAMERR DcamGetLastError(IntPtr handle, StringBuilder sBuf)
        {
            // Appends the ToString text of the cached code to whatever sBuf already holds; no
            // driver call is made.
            sBuf.Append(Results[handle].ToString());
            return Results[handle];
        }

        /// <summary>
        /// 最後のAPIの実行結果を取得する 
        /// </summary>
        /// <param name="handle"></param>
        /// <returns></returns>
        public static DCAMERR DcamGetLastError(IntPtr handle)
        {
            return Results[handle];
        }


        //--------------------------------------
        // DcamGetStatus() 相当
        //--------------------------------------
        /// <summary>
        /// DcamGetStatus()相当
        /// デバイスのトランスファ状態を取得します
        /// 引数で指定したハンドルにデバイスの状態を設定します。

        /// デバイスの状態を取得し、引数で指定した変数にデバイスの状態を設定します。
        /// </summary>
        /// <param name="pHandle">
        /// DCAMデバイスのハンドル
        /// </param>
        /// <param name="status">
        /// デバイスの状態
        /// </param>
        /// 
        /// <returns>
        /// 成功した場合は、TRUEを返します。
        /// </returns>
        public static bool DcamGetStatus(IntPtr handle, ref uint status)
        {
            var result = DCAMERR.NONE;
            // param starts as ERROR, and status is written from it whether or not the call
            // succeeded, so check the returned flag before trusting status.
            var param = DCAMCAP_STATUS.ERROR;
            Executor.Invoke(() => result = DcamAPI.DcamCap_Status(handle, ref param));
            status = (uint)param;
            return (Results[handle] = result).Success();
        }
        public static bool DcamIdle(IntPtr handle)
        {
            var result = DCAMERR.NONE;
            Executor.Invoke(() => result = DcamAPI.DcamCap_Stop(handle));
            return (Results[handle] = result).Success();
        }

        public static bool DcamSetDataType(IntPtr handle, DCAM_DATATYPE type)
        {
            var value = type.Convert();
            return DcamSetPropValue(handle, DCAMIDPROP.IMAGE_PIXELTYPE, (uint)value).Success();
        }

        public static bool DcamGetDataSize(IntPtr handle, ref DCAM_SIZE size)
        {
            // Width is read first and height only if width succeeded. size is assigned only when
            // both succeed, with each double truncated to int.
            double width = 0;
            double height = 0;
            DcamGetPropValue(handle, DCAMIDPROP.IMAGE_WIDTH, ref width);
            if (Results[handle].Failed())
            {
                return false;
            }
            DcamGetPropValue(handle, DCAMIDPROP.IMAGE_HEIGHT, ref height);
            if (Results[handle].Failed())
            {
                return false;
            }
            size = new DCAM_SIZE { cx = (int)width, cy = (int)height };
            return true;
        }
        public static bool DcamGetDataType(IntPtr handle, ref DCAM_DATATYPE type)
        {
            double value = 0;
            DcamGetPropValue(handle, DCAMIDPROP.BUFFER_PIXELTYPE, ref value);
            if (Results[handle].Failed())
            {
                return false;
            }
            // The value read from BUFFER_PIXELTYPE is truncated to int, mapped onto DCAM_PIXELTYPE
            // and converted to DCAM_DATATYPE.
            type = ((DCAM_PIXELTYPE)Enum.ToObject(typeof(DCAM_PIXELTYPE), (int)value)).Convert();
            return true;
        }

        public static bool DcamCapture(IntPtr handle, DCAMCAP_START mode)
        {
            var result = DCAMERR.NONE;
            Executor.Invoke(() => result = DcamAPI.DcamCap_Start(handle, (int)mode));

            return (Results[handle] = result).Success();
        }

        public static bool DcamFireTrigger(IntPtr handle)
        {
            return (Results[handle] = DcamAPI.DcamCap_Firetrigger(handle, 0)).Success();
        }

        public static bool DcamWait(IntPtr handle, ref uint dwEvent, uint timeout)
        {
            // Needs the wait handler created by DcamOpen. dwEvent is both input and output: it
            // goes in as the DCAM_EVENT to wait for and comes back as the value Start returns. The
            // recorded result is the handler's LastError.
            var waiter = WaitHandels[handle];
            waiter.Timeout = (int)timeout;
            dwEvent = (uint)waiter.Start((DCAM_EVENT)dwEvent);
            return (Results[handle] = waiter.LastError).Success();
        }

        public static bool DcamGetModelInfo(int deviceIndex, int id, StringBuilder sBuf)
        {
            // The device index is cast to IntPtr and passed where an open handle would go, which
            // lets Open read model strings before DcamOpen.
            return DcamGetModelInfo((IntPtr)deviceIndex, id, sBuf);
        }

        public static bool DcamGetModelInfo(IntPtr handle, int id, StringBuilder sBuf)
        {
            var result = DCAMERR.NONE;
            var text = string.Empty;
            var strobj = (DCAMIDSTR)Enum.ToObject(typeof(DCAMIDSTR), id);
            // This result is not stored in Results. sBuf is cleared and set to text even on
            // failure, when text may still be the empty string it started as.
            Executor.Invoke(() => result = DcamAPI.GetString(strobj, handle, ref text));
            sBuf.Clear();
            sBuf.Append(text);
            return result.Success();
        }

        public static DCAMERR DcamGetPropValue(IntPtr handle, DCAMIDPROP iProp, ref double value)
        {
            var result = DCAMERR.NONE;
            // A ref parameter cannot be captured by a lambda, so the driver writes into the local
            // buf, which is copied to value afterwards even when the call failed.
            var buf = 0.0;
            Executor.Invoke(() =>
            {
                result = DcamAPI.DcamProp_GetValue(handle, (int)iProp, ref buf);
                return result;
            });
            value = buf;
            return Results[handle] = result;
        }

        public static DCAMERR DcamSetPropValue(IntPtr handle, DCAMIDPROP iProp, double value)
        {
            var result = DCAMERR.NONE;
            Executor.Invoke(() => result = DcamAPI.DcamProp_SetValue(handle, (int)iProp, value));
            return Results[handle] = result;
        }

        public static DCAMERR DcamGetAttributeValue(IntPtr handle, ref DCAMPROP_ATTR attr)
        {
            var result = DCAMERR.NONE;
            // Copied into a local for the same lambda-capture reason, then copied back to attr
            // whatever the result.
            var param = attr;
            Executor.Invoke(() => result = DcamAPI.DcamProp_GetAttr(handle, ref param));
            attr = param;
            return Results[handle] = result;
        }
    }
}
