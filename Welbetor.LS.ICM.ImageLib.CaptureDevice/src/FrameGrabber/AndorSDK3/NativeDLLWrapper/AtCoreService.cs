/*
 * Declares the Andor SDK3 calls as a WCF service contract and implements them by forwarding each
 * call unchanged to the matching AtCoreLib function. Every method returns the SDK status code and
 * passes handles, feature names, values and buffer pointers straight through, with no checking or
 * conversion.
 */
using System;
using System.ServiceModel;

namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.AndorSDK3.NativeDLLWrapper
{
    /// <summary>
    /// Andor SDK3 の関数(このプロセスでは AtCoreService を直接使い、FrameGrabber.exe はこれをサービスとして公開する)
    /// 戻り値は SDK の結果(AtCoreLib.AT_SUCCESS が成功)
    /// </summary>
    [ServiceContract]
    public interface IAtCoreService
    {
#pragma warning disable 1591
        /// <summary>
        /// Library-wide calls that are not tied to a camera handle.
        /// </summary>
        [OperationContract] int InitialiseLibrary();
        [OperationContract] int FinaliseLibrary();
        /// <summary>
        /// The handle written here is the key for every per-camera call below.
        /// </summary>
        [OperationContract] int Open(int cameraIndex, out int handle);
        [OperationContract] int Close(int handle);
        /// <summary>
        /// Feature names are SDK feature strings such as "AOIWidth". The SDK, not this code,
        /// matches them.
        /// </summary>
        [OperationContract] int GetInt(int handle, string feature, out long value);
        [OperationContract] int SetInt(int handle, string feature, long value);
        [OperationContract] int SetFloat(int handle, string feature, double value);
        [OperationContract] int SetEnumString(int handle, string feature, string value);
        [OperationContract] int Command(int handle, string feature);
        /// <summary>
        /// The buffer is a raw address. A pointer value only refers to memory in the process that
        /// allocated it.
        /// </summary>
        [OperationContract] int QueueBuffer(int handle, IntPtr buffer, int bufferSize);
        /// <summary>
        /// Blocks for up to timeout_ms and returns one of the previously queued buffers together
        /// with its filled size.
        /// </summary>
        [OperationContract] int WaitBuffer(int handle, out IntPtr buffer, out int bufferSize, uint timeout_ms);
        /// <summary>
        /// Discards the buffers still queued for the handle.
        /// </summary>
        [OperationContract] int Flush(int handle);
#pragma warning restore 1591
    }

    /// <summary>
    /// Andor SDK3 の関数を atcore.dll で実行する
    /// </summary>
    public class AtCoreService : IAtCoreService
    {
#pragma warning disable 1591
        /// <summary>
        /// Each member maps one-to-one onto an AtCoreLib entry point of the same name with an AT_
        /// prefix.
        /// </summary>
        public int InitialiseLibrary() => AtCoreLib.AT_InitialiseLibrary();
        public int FinaliseLibrary() => AtCoreLib.AT_FinaliseLibrary();
        public int Open(int cameraIndex, out int handle) => AtCoreLib.AT_Open(cameraIndex, out handle);
        public int Close(int handle) => AtCoreLib.AT_Close(handle);
        public int GetInt(int handle, string feature, out long value) => AtCoreLib.AT_GetInt(handle, feature, out value);
        public int SetInt(int handle, string feature, long value) => AtCoreLib.AT_SetInt(handle, feature, value);
        public int SetFloat(int handle, string feature, double value) => AtCoreLib.AT_SetFloat(handle, feature, value);
        public int SetEnumString(int handle, string feature, string value) => AtCoreLib.AT_SetEnumString(handle, feature, value);
        public int Command(int handle, string feature) => AtCoreLib.AT_Command(handle, feature);
        public int QueueBuffer(int handle, IntPtr buffer, int bufferSize) => AtCoreLib.AT_QueueBuffer(handle, buffer, bufferSize);
        public int WaitBuffer(int handle, out IntPtr buffer, out int bufferSize, uint timeout_ms) => AtCoreLib.AT_WaitBuffer(handle, out buffer, out bufferSize, timeout_ms);
        public int Flush(int handle) => AtCoreLib.AT_Flush(handle);
#pragma warning restore 1591
    }
}
