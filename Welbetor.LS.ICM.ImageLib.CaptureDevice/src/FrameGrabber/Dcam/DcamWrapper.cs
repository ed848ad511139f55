/*
 * Exposes the DCAM cameras to the capture code by Guid rather than by handle. Init starts the SDK.
 * Open walks the device indices and picks the first whose model text matches and opens; it forces
 * software trigger, wraps the handle in a DcamDevice with FrameCount buffers, starts its grab
 * thread and stores it in Provider.Instance.DeviceDic under a new Guid. Later calls look the Guid
 * up there and forward either to DcamSdk with the stored handle or to a channel, and Close undoes
 * Open. Results are int codes, mostly 1 for success and 0 for failure.
 */
namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.Dcam
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Runtime.InteropServices;

    /// <summary>
    /// DCAM API用に用意したラッパー
    /// C# では参照渡しに ref を使用する 
    /// 
    /// </summary>
    internal static class DcamWrapper
    {
        //--------------------------------------
        // dcamapi_init 相当
        //--------------------------------------
        /// <summary>
        /// dcamapi_init相当
        /// ドライバ(DCAM-API)とOSのデバイスとの接続処理。
        /// DCAM-APIのドライバは複数の初期化に対してはじめの１回のみ実体の初期化を行う
        /// </summary>
        
        /// <returns>
        /// 成功した場合は、TRUEを返します。
        /// </returns>
        public static bool Init(ref int nDevice, bool isIPC, int maxImageByte = 0)
        {

            // On failure the logged code is the one DcamInit stored under IntPtr.Zero; the null
            // message adds nothing to the log line.
            bool result = DcamSdk.DcamInit(ref nDevice, isIPC, maxImageByte);
            if (!result) WriteDcamErrToTraceLog(System.IntPtr.Zero, "dcamapi_init()", null);
            return result;
        }

        public static string GetModelInfo(int iDevice, string delimiterStr)
        {
            // The same buffer is reused for all four fields; DcamGetModelInfo clears and refills
            // it on each read, and its success flag is not checked here.
            var sBuf = new StringBuilder(256);
            string result;
            DcamSdk.DcamGetModelInfo(iDevice, (int)DCAMIDSTR.VENDOR, sBuf);
            // Each field is followed by the delimiter, including the last one. With "," the result
            // looks like "vendor,model,id,bus,", and Open compares its infoStr against this form
            // field by field.
            result = sBuf.ToString() + delimiterStr;

            DcamSdk.DcamGetModelInfo(iDevice, (int)DCAMIDSTR.MODEL, sBuf);
            result = result + sBuf.ToString() + delimiterStr;

            DcamSdk.DcamGetModelInfo(iDevice, (int)DCAMIDSTR.CAMERAID, sBuf);
            result = result + sBuf.ToString() + delimiterStr;

            DcamSdk.DcamGetModelInfo(iDevice, (int)DCAMIDSTR.BUS, sBuf);
            result = result + sBuf.ToString() + delimiterStr;
            return result;
        }

        /// <summary>
        /// カメラIDを取得する
        /// </summary>
        /// <param name="deviceID"></param>
        /// <returns></returns>
        public static string GetCameraID(Guid deviceID)
        {
            DcamDevice obj;
            GetDcamDevice(deviceID, out obj); //ここで deviceID が一致しないと DcamDevice が取ってこれない

            var sBuf = new StringBuilder(256);
            DcamSdk.DcamGetModelInfo(obj.pHandle, (int)DCAMIDSTR.CAMERAID, sBuf);
            // The ID text is split on spaces and colons with empty pieces dropped, and the last
            // piece is returned only when there are at least two. Example: "ID: 42" gives "ID" and
            // "42", so "42" is returned; "42" alone gives one piece and "" is returned.
            var id = sBuf.ToString().Split(' ', ':').Where(item => item != "").ToList();
            if (id.Count <= 1)
            {
                return "";
            }
            else
            {
                return id.Last();
            }
        }

        /// <summary>
        /// dcamdev_open相当
        /// </summary>
        /// <param name="infoStr"> 
        /// "DCAM,ORCA-ER,C4742,HAMAMATSU Corp." とまで指定して、できた情報が合っていればデバイスオープンします。
        /// "DCAM,ORCA-ER,,HAMAMATSU Corp."と指定して、モデル名だけ合っていればデバイスオープンします。
        ///     infoStrの一致していれば、命令に従う。(つまり複数の同じカメラが存在する場合はデバイスのオープンはそのインデックスが小さいものから行われる。)
        /// 
        /// ""の場合は（つまり、infoStrを指定しない場合は)デバイスを最初にみつけたものからオープンする。
        /// </param>
        /// <returns>
        /// 成功した場合は、TRUEを返します。
        /// DCAMERR_INVALIDMODEL infoStrの指定が正しくない。該当するデバイスが見つからない。
        /// </returns>
        public static int Open(string infoStr, ref Guid deviceID)
        {
            // Indices are scanned from 0 to DeviceCount-1, so with several matching cameras the
            // lowest index that opens wins. A matching camera that fails to open is logged and the
            // scan goes on.
            for (int iCamera = 0; iCamera < Provider.Instance.DeviceCount; iCamera++)
            {
                // The match is a field-by-field compare against the comma-delimited GetModelInfo
                // text. Empty fields in infoStr match any value, and an empty infoStr matches
                // every camera.
                if (IsMatchInfo(infoStr, GetModelInfo(iCamera, ",")))
                {
                    IntPtr pHandle = IntPtr.Zero;
                    if (DcamSdk.DcamOpen(ref pHandle, iCamera))
                    {
                        // Returns -1 if software trigger cannot be set; the handle has been opened
                        // by then and no device is registered.
                        if (InitSetting(pHandle) == false) return -1;

                        // The single-channel device gets FrameCount buffers, and channel 0's
                        // grabber thread is started before the Guid is handed out.
                        var device = new DcamDevice(pHandle, FrameCount);
                        device.CreateGrabberThread();

                        // deviceID is only assigned on success; on -1 the caller's value is left
                        // as it was.
                        deviceID = GetDeviceID();
                        Provider.Instance.DeviceDic.Add(deviceID, device);

                        return 0;
                    }
                    else
                    {
                        WriteDcamErrToTraceLog(IntPtr.Zero, "dcam_open", "index is " + iCamera);
                    }
                }
            }

            // 見つからない
            return -1;
        }

        /// <summary>
        /// Example: infoStr "DCAM,,X" against "DCAM,M,X," splits into three and four fields; field
        /// 1 is empty and skipped, and fields 0 and 2 match, so the result is true. A non-empty
        /// field past the end of modelInfo returns false.
        /// </summary>
        internal static bool IsMatchInfo(string infoStr, string modelInfo)
        {
            if (string.IsNullOrEmpty(infoStr)) return true;
            var want = infoStr.Split(',');
            var have = modelInfo.Split(',');
            for (int i = 0; i < want.Length; i++)
            {
                if (want[i] == "") continue;
                if (i >= have.Length || want[i] != have[i]) return false;
            }
            return true;
        }

        private static bool InitSetting(IntPtr phandle)
        {
            // True only when setting software trigger succeeds, the one setting applied at open.
            var tmp = false;

            //トリガ初期化
            if (DcamSdk.DcamSetTriggerMode(phandle, DCAM_TRIGMODE.DCAM_TRIGMODE_SOFTWARE)) tmp = true;
            return tmp;
        }

        /// <summary>
        /// Buffer count given to devices created by Open; changing it affects only devices opened
        /// afterwards.
        /// </summary>
        public static int FrameCount { get; set; } = 10;

        static Guid GetDeviceID()
        {
            // A fresh Guid on every open, so the same camera reopened gets a different ID and an
            // old ID stops resolving after Close.
            return Guid.NewGuid();
        }

        public static int Close(Guid deviceID, int nChannelID)
        {
        
            DcamDevice obj;
            GetDcamDevice(deviceID, out obj);
        
            // 未接続の場合は続行する
            if (obj == null)
            {
                WriteErrToTraceLog(0, "Close", "device count is zero.");
                return 0;
            }
        
            // Capture on the given channel is suspended before the grabber thread is stopped;
            // ExitGrabberThread without an index acts on channel 0.
            obj.channel[nChannelID].SuspendCapturing();
        
            obj.ExitGrabberThread();
        
            // カメラの電源が切れている場合、エラーを返す
            if (!DcamSdk.DcamClose(obj.pHandle))
            {
                return 0;
            }
        
            // On success the entry is removed from DeviceDic while pHandle is still non-zero, then
            // pHandle is cleared; 1 means closed.
            if (obj.pHandle != IntPtr.Zero)
            {
                RemoveDcamDevide(deviceID);
                Provider.WriteTraceLog("RemoveDevice Called");
            }
            obj.pHandle = IntPtr.Zero;
        
            return 1;
        }

        private static int RemoveDcamDevide(Guid key)
        {
            Provider.Instance.DeviceDic.Remove(key);
            return 1;
        }

        /// <summary>
        /// Returns 1 with the device when the Guid is registered, otherwise 0 with null. Most
        /// callers ignore the code and use obj directly, so the Guid must come from a successful
        /// Open that has not been closed.
        /// </summary>
        private static int GetDcamDevice(Guid id, out DcamDevice obj)
        {
            //dictionaryから取得
            Dictionary<Guid, DcamDevice> deviceDic = Provider.Instance.DeviceDic;
            if (deviceDic.ContainsKey(id))
            {
                deviceDic.TryGetValue(id, out obj);
                return 1;
            }
            obj = null;
            return 0;
        }

        //--------------------------------------
        // DcamSetCallback() 相当
        //--------------------------------------
        /// <summary>
        /// DcamSetCalback()相当
        /// DCAMデバイスのイベント発生時に
        /// 呼び出されるコールバック関数
        /// </summary>
        /// <param name="dwEventMask">
        /// サポートされたイベントのみ指定可能。
        ///     DCAMEVENT_CAMERADEVICEOFFLINE      カメラの電源が落ちたり、ケーブルが外れるとこのイベントが発生する。
        ///                                      カメラの電源が再度ONになると、「カメラの電源が落ちる→再度接続→ドライバとの接続、カメラの起動開始」で、ほぼ5～15秒くらいかかるので接続後はレディになるまでアクセスできない。
        ///                                      ３０秒以内に上記の動作が終了しないと、カメラはオフライン状態とみなされて復帰できなくなる。
        ///                                          -> その場合は、「アプリケーション立ち上げ後、コールバック登録して、そのタイミングでカメラに接続」みたいな使い方をすればオフラインと検出できます。
        ///                  (Ver5.2以降)DCAMEVENT_CAMERACONNECTION       今は使わないでください。
        /// </param>
        /// <returns>
        /// </returns>
        public static int RegistCallback(Guid deviceID, int nChannelID, uint dwEventMask, CallBackDelegate fEventFunc)
        {
            DcamDevice obj;
            GetDcamDevice(deviceID, out obj);

            // Only stores the mask and delegate on the channel object; no driver call is made
            // here.
            obj.channel[nChannelID].UlEvent = dwEventMask;
            obj.channel[nChannelID].Callback = fEventFunc;

            return 1;
        }

        /// <summary>
        /// Lockフレーム
        // </summary>
        /// <param name="deviceID"></param>
        /// <param name=""> キャプチャフレームを格納する構造体のポインタ</param>
        public static int LockData(Guid deviceID, ref DCAMBUF_FRAME frame)
        {
            DcamDevice obj;
            GetDcamDevice(deviceID, out obj);
            // Returns 1 whatever the lock result; the driver's code is left in DcamSdk's last
            // error for this handle.
            DcamSdk.DcamLockFrame(obj.pHandle, ref frame);
            return 1;
        }

        /// <summary>
        /// Copyフレーム
        /// 取得したフレームを直にメモリにコピーする
        // </summary>
        /// <param name="deviceID"></param>
        /// <param name=""> キャプチャフレームを格納する構造体のポインタ</param>
        public static int CopyData(Guid deviceID, ref DCAMBUF_FRAME frame)
        {
            DcamDevice obj;
            GetDcamDevice(deviceID, out obj);
            // Unlike LockData, this passes the copy result through as 1 or 0.
            return DcamSdk.DcamCopyFrame(obj.pHandle, ref frame) ? 1 : 0;
        }

        public static int CaptureTransferinfo(Guid deviceID, ref DCAMCAP_TRANSFERINFO param)
        {
            DcamDevice obj;
            GetDcamDevice(deviceID, out obj);
            DcamSdk.DcamCaptureTransferinfo(obj.pHandle, ref param);
            return 1;
        }

        //--------------------------------------
        // DcamSetExposuretime() 相当
        //--------------------------------------
        /// <summary>
        /// DcamSetExposuretime()相当
        /// カメラ本体の露光時間を設定します。
        /// </summary>
        /// 
        /// <returns>
        /// 成功した場合は、TRUEを返します。
        /// </returns>
        public static int SetExposureTime(Guid deviceID, double exposure_s)
        {
            DcamDevice obj;
            GetDcamDevice(deviceID, out obj);
            // Like the other setters here, this returns 1 regardless; the SDK outcome is kept only
            // in the last error for the handle.
            DcamSdk.DcamSetExposureTime(obj.pHandle, exposure_s);
            return 1;
        }

        public static int GetExposureTime(Guid deviceID, ref double exposure_s)
        {
            DcamDevice obj;
            GetDcamDevice(deviceID, out obj);
            DcamSdk.DcamGetExposureTime(obj.pHandle, ref exposure_s);
            return 1;
        }

        //--------------------------------------
        // DcamSetGrabTimeOut() 相当
        //--------------------------------------
        /// <summary>
        /// DcamSetGrabTimeOut()相当
        /// カメラから１つのキャプチャ画像を取得するまでのタイムアウトを設定します。
        /// </summary>
        /// <param name="timeOut_ms">
        /// [ms]
        /// </param>
        /// 
        public static int SetGrabTimeOut(Guid deviceID, int nChannelID, int timeOut_ms)
        {
            DcamDevice obj;
            GetDcamDevice(deviceID, out obj);
            // Forwarded to the channel; no DcamSdk call is made here.
            obj.channel[nChannelID].SetGrabTimeOut(timeOut_ms);
            return 1;
        }

        /// <summary>
        /// カメラ本体にトリガモードを設定する<br/>
        /// </summary>
        /// <param name="nChannelID">チャンネル</param>
        /// <param name="mode">トリガモードを設定可能な引数</param><br/>
        /// <returns>成功した場合は、TRUEを返します。
        /// DCAM_ERRORCODE	内容<br/>
        /// DCAMERR_INVALIDDEVICE	デバイスがオープンされていない<br/>
        /// DCAMERR_FAIL	設定できなかったとき<br/>
        // </returns>
        /// <remarks><br/>
        /// DCAM_PARAM_SETTRIGGER<br/>
        /// 	.mode		トリガモードをDCAM_TRIGMODEで指定 <br/>
        /// 	.sizebytes		この構造体サイズを呼び出し側で認識させるために必要<br/>
        /// 	.DCAM_TRIGMODE_TRIGGER		/* 外部トリガ */ <br/>
        /// 	.DCAM_TRIGMODE_SECSYNCHRONIZIED		/* ２次同期撮像 */<br/>
        /// 	.DCAM_TRIGMODE_METHUSELAH		/* メトセラ撮像 */<br/>
        /// 	.　DCAM_TRIGMODE_CONTINUOUSSYNCREAD		/* 連続同期読み出し */<br/>
        /// 	.　DCAM_TRIGMODE_PIVCAMERAMODE		/* PIV動作・パーシャルバーニングモード */<br/>
        /// 	.DCAM_TRIGMODE_MULTIFLASHMODE		/* マルチ・フラッシュ・モード */<br/>
        /// 	.DCAM_TRIGMODE_CONTINUOUS		/* STUBモード */<br/>
        /// </remarks>
        public static int SetTriggerMode(Guid deviceID, int nChannelID, DCAM_TRIGMODE mode)
        {
            DcamDevice obj;
            GetDcamDevice(deviceID, out obj);
            var ch = obj.channel[nChannelID];

            // Returns 0 when the driver rejects the mode, unlike most setters in this class.
            if (!DcamSdk.DcamSetTriggerMode(obj.pHandle, mode)) return 0;

            return 1;
        }

        public static int GetFrameReadOutTime_s(Guid deviceID, ref double readOutTime_s)
        {
            DcamDevice obj;
            GetDcamDevice(deviceID, out obj);
            // readOutTime_s is overwritten even if the read fails, since DcamSdk copies its buffer
            // back either way.
            DcamSdk.DcamGetPropValue(obj.pHandle, DCAMIDPROP.TIMING_READOUTTIME, ref readOutTime_s);
            return 1;
        }

        internal static int GetLatestFrame(Guid deviceID, int channel, out DCAMBUF_FRAME frame)
        {
            DcamDevice obj;
            GetDcamDevice(deviceID, out obj);
            // Hands back whatever frame the channel reports as latest; always returns 1.
            frame = obj.GetLatestFrame(channel);
            return 1;
        }

        public static int SetGain(Guid deviceID, int nChannelID, float gain)
        {
            return 0;
        }

        public static int SetBinning(Guid deviceID, int binning)
        {
            DcamDevice obj;
            GetDcamDevice(deviceID, out obj);
            DcamSdk.DcamSetBinning(obj.pHandle, binning);
            return 1;
        }

        public static int SetAOI(Guid deviceID, ICaptureDevice.CameraAOI aoi)
        {
            DcamDevice obj;
            GetDcamDevice(deviceID, out obj);
            // The int AOI fields are cast to uint. DcamSdk turns subarray mode off, writes the
            // four values and turns it back on, or leaves it off when UseAOI is false.
            DcamSdk.DcamSetROI(obj.pHandle, aoi.UseAOI, (uint) aoi.AoiLeft, (uint) aoi.AoiTop, (uint) aoi.AoiWidth, (uint) aoi.AoiHeight);
            return 1;
        }

        public static int SetReadOutSpeed(Guid deviceID, int speed)
        {
            DcamDevice obj;
            GetDcamDevice(deviceID, out obj);
            DcamSdk.DcamSetReadOutSpeed(obj.pHandle, speed);
            return 1;
        }

        public static int SetAcquireMode(Guid deviceID, ICaptureDevice.ECameraAcquireMode acqMode)
        {
            DcamDevice obj;
            GetDcamDevice(deviceID, out obj);

            DCAM_TRIGMODE mode = DCAM_TRIGMODE.DCAM_TRIGMODE_SOFTWARE;
            // Only Software and Internal map to a trigger mode; any other value throws
            // ArgumentOutOfRangeException before the driver is touched.
            switch (acqMode)
            {
                case ICaptureDevice.ECameraAcquireMode.Software:
                    mode = DCAM_TRIGMODE.DCAM_TRIGMODE_SOFTWARE;
                    break;
                case ICaptureDevice.ECameraAcquireMode.Internal:
                    mode = DCAM_TRIGMODE.DCAM_TRIGMODE_INTERNAL;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(acqMode));

            }
            if (!DcamSdk.DcamSetTriggerMode(obj.pHandle, mode)) return 0;

            return 1;

        }

        public static int SuspendCapturing(Guid deviceID, int nChannelID)
        {
            DcamDevice obj;
            GetDcamDevice(deviceID, out obj);

            // The channel's result becomes 1 when it equals 1 and 0 for anything else.
            if (obj.channel[nChannelID].SuspendCapturing() == 1) return 1;
            return 0;
        }
        public static int ResumeCapturing(Guid deviceID, int nChannelID)
        {
            DcamDevice obj;
            GetDcamDevice(deviceID, out obj);

            if (obj.channel[nChannelID].ResumeCapturing() == 1) return 1;
            return 0;
        }

        private static void WriteErrToTraceLog(int errID, string apiname, string message)
        {
            // errID and message are joined with no separator. Example: errID 0, apiname "Close",
            // message "device count is zero." gives "ERROR: Close returns 0device count is zero.".
            Provider.WriteTraceLog("ERROR: " + apiname + " returns " + errID + message);
        }

        //--------------------------------------
        // DcamCaptureStart() 相当
        //--------------------------------------
        /// <summary>
        /// DcamCaptureStart()相当
        /// デバイスで画像撮影を開始します。
        /// </summary>
        /// <param name="nInputNum">
        /// 
        /// <li>nInputNumで指定した枚数分だけ撮影します。
        /// nInputNum　＝　0であれば、kDCAMCAP_STOP_LOOP、
        /// すなわち停止ボタンが押されるまで撮影を続けます。
        /// 
        /// <li>nInputNumに制御データのnum_recordsを入力する。
        /// 変更された制御データの値はnum_recordsで返される。
        /// num_recordsが0の場合は、上限なく取り込みを続ける。
        /// </li>
        /// 
        /// </param>
        /// <returns>成功した場合は、TRUEを返します。
        /// </returns>
        public static int GrabStart(Guid deviceID, int nChannelID, int nInputNum)
        {
            DcamDevice obj;
            GetDcamDevice(deviceID, out obj);

            var ch = obj.channel[nChannelID];

            // Forwards to the device, which passes nInputNum to the channel; any channel result
            // other than 1 becomes 0.
            if (obj.GrabStart(nChannelID, nInputNum) == 1) return 1;

            return 0;
        }

        //--------------------------------------
        // DcamCaptureStart() 相当
        //--------------------------------------
        /// <summary>
        /// DcamCaptureStart()相当
        /// デバイスで画像撮影を開始します。

        /// </summary>
        /// <returns>成功した場合は、TRUEを返します。
        /// </returns>
        public static int GrabStart(Guid deviceID, int nChannelID)
        {
            DcamDevice obj;
            GetDcamDevice(deviceID, out obj);

            var ch = obj.channel[nChannelID];

            // Same 1-or-0 mapping as the overload above, without a frame count.
            if (obj.GrabStart(nChannelID) == 1) return 1;

            return 0;
        }

        //--------------------------------------
        // DcamIdle() 相当
        //--------------------------------------
        /// <summary>
        /// DcamIdle()相当
        /// デバイスの画像撮影を終了します。
        /// </summary>
        /// <returns>
        /// 成功した場合は、TRUEを返します。
        /// </returns>
        public static int GrabStop(Guid deviceID, int nChannelID)
        {
            DcamDevice obj;
            GetDcamDevice(deviceID, out obj);

            var ch = obj.channel[nChannelID];
            // The channel's stop result is mapped to 1 or 0 the same way.
            if (obj.GrabStop(nChannelID) == 1) return 1;

            return 0;
        }





        //--------------------------------------
        // DcamGetLastError() 相当
        //--------------------------------------
        /// <summary>
        /// DcamGetLastError()相当
        /// 最後に発生したエラーの引数で渡されるバッファにテキストを格納します。
        /// </summary>
        /// <param name="pHandle">
        /// DCAMデバイスのハンドル
        /// </param>
        public static void WriteDcamErrToTraceLog(IntPtr pHandle, string apiname, string message)
        {
            var sbuf = new StringBuilder(256);
            // The error code is the last result cached for this handle, not one freshly queried
            // from the driver. Results holds an entry for the zero handle used by Init.
            var errID = DcamSdk.DcamGetLastError(pHandle, sbuf);
            // The code is printed as eight uppercase hex digits of the enum's underlying value;
            // for example, a value of 26 gives 0000001A. A null message, as passed by Init,
            // appends nothing.
            FrameWorkService.Provider.Current.WriteLog(new FrameWorkService.TraceLog
            {
                Information = "failure: " + apiname + " returns 0x" + string.Format("{0, 8:X8}", errID) + message
            });
        }

        public static void GetDataSize(Guid deviceID, ref DCAM_SIZE size)
        {
            DcamDevice obj;
            GetDcamDevice(deviceID, out obj);
            // Returns nothing; size is only changed when both width and height read successfully.
            DcamSdk.DcamGetDataSize(obj.pHandle, ref size);
        }

        public static void GetDataType(Guid deviceID, ref DCAM_DATATYPE type)
        {
            DcamDevice obj;
            GetDcamDevice(deviceID, out obj);
            // type is left unchanged when the read fails; the outcome is kept only in the last
            // error.
            DcamSdk.DcamGetDataType(obj.pHandle, ref type);
        }

        public static void GetPropertyValue(Guid deviceID, DCAMIDPROP property, ref double pValue)
        {
            DcamDevice obj;
            GetDcamDevice(deviceID, out obj);
            // pValue is overwritten even when the read fails, with whatever the driver left in a
            // buffer that starts at 0.
            DcamSdk.DcamGetPropValue(obj.pHandle, property, ref pValue);
        }

        public static void SetPropertyValue(Guid deviceID, DCAMIDPROP property, double fValue)
        {
            DcamDevice obj;
            GetDcamDevice(deviceID, out obj);
            // The value is sent as a double for any property id, and the result is not returned to
            // the caller.
            DcamSdk.DcamSetPropValue(obj.pHandle, property, fValue);
        }

        public static void GetAttributeValue(Guid deviceID, ref DCAMPROP_ATTR attr)
        {
            DcamDevice obj;
            GetDcamDevice(deviceID, out obj);
            // attr is passed in and written back by DcamSdk whatever the result.
            DcamSdk.DcamGetAttributeValue(obj.pHandle, ref attr);
        }
        public static void ResetBufferQueue(Guid deviceID)
        {
            DcamDevice obj;
            GetDcamDevice(deviceID, out obj);
            // Resets the buffer queue on every channel of the device, not just channel 0.
            foreach (var ch in obj.channel)
            {
                ch.ResetBufferQueue();
            }
        }

    }
}
