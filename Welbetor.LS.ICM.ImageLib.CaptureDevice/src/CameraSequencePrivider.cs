/*
 * Keeps an ordered list of camera operations. ExecAll runs each operation whose timing the
 * caller's predicate accepts, passing the same accessor to each, in the order the operations were
 * added to List.
 */
using System;
using System.Collections.Generic;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;

namespace Welbetor.LS.ICM.ImageLib.CaptureDevice
{
    /// <summary>
    /// カメラに対して実行する処理の一覧
    /// </summary>
    public class CameraSequencePrivider : ICameraSequenceProvider
    {
        /// <summary>処理の一覧</summary>
        public List<ICameraSequenceMethod> List { get; } = new List<ICameraSequenceMethod>();

        /// <summary>時機が条件に合う処理を登録順に実行する</summary>
        public void ExecAll(CameraAccessor accessor, Func<RequestTiming, bool> predicate)
        {
            foreach (var method in this.List)
            {
                // The predicate sees only the timing. An empty list, or a predicate that rejects
                // every timing, runs nothing. Adding to or removing from List while the loop runs,
                // including from inside Exec, makes the List enumerator throw.
                if (predicate(method.Timing))
                {
                    method.Exec(accessor);
                }
            }
        }
    }
}
