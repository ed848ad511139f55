using System;
using System.Collections.Generic;

namespace Welbetor.LS.ICM.ImageLib.ICaptureDevice
{
    /// <summary>
    /// 処理を実行する時機
    /// </summary>
    public enum RequestTiming
    {
        /// <summary>カメラを開く度</summary>
        EachOpen,
    }

    /// <summary>
    /// カメラに対して実行する処理
    /// </summary>
    public interface ICameraSequenceMethod
    {
        /// <summary>実行する時機</summary>
        RequestTiming Timing { get; }

        /// <summary>実行する</summary>
        void Exec(CameraAccessor accessor);
    }

    /// <summary>
    /// カメラに対して実行する処理の一覧
    /// </summary>
    public interface ICameraSequenceProvider
    {
        /// <summary>処理の一覧(登録順に実行する)</summary>
        List<ICameraSequenceMethod> List { get; }

        /// <summary>時機が条件に合う処理を全て実行する</summary>
        void ExecAll(CameraAccessor accessor, Func<RequestTiming, bool> predicate);
    }

    /// <summary>
    /// CameraFactory に組み込むカメラの生成
    /// </summary>
    public interface ICameraCrator
    {
        /// <summary>カメラを生成し、必要な処理を sequenceMethods に加える</summary>
        void Create(CameraParameter param, out IFunction camFunc, out IProperty camProp, ref List<ICameraSequenceMethod> sequenceMethods);
    }
}
