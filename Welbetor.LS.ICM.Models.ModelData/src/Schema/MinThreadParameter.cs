/*
 * Holds the thread pool minimums used in normal runs and during Fast time-lapse, and reads and
 * writes them as attributes of one XML element. The static constructor records the pool's minimums
 * when the type is first used. Both Set methods raise the configured values to at least those
 * recorded values before calling ThreadPool.SetMinThreads, so this class never sets the pool below
 * what it recorded.
 */
using System;
using System.Threading;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// スレッドプールの最小スレッド数の設定
    /// </summary>
    [Serializable]
    public class MinThreadParameter
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "MinThreadParameter";

        /// <summary> ワーカースレッドの最小数 </summary>
        public int MinWorkerThreads { get; set; }

        /// <summary> 非同期 I/O スレッドの最小数 </summary>
        public int MinCompletionPortThreads { get; set; }

        /// <summary> Fast タイムラプス中のワーカースレッドの最小数 </summary>
        public int MinWorkerThreadsForFastTime { get; set; } = 64;

        /// <summary> Fast タイムラプス中の I/O スレッドの最小数 </summary>
        public int MinCompletionPortThreadsForFastTime { get; set; } = 64;

        /// <summary> 起動時のシステムのワーカースレッドの最小数 </summary>
        public static readonly int system_work_min_thread;

        /// <summary> 起動時のシステムの I/O スレッドの最小数 </summary>
        public static readonly int system_io_min_thread;

        /// <summary>
        /// Runs once, before any member of the type is first used, so the recorded values are the
        /// ones in effect at that moment.
        /// </summary>
        static MinThreadParameter()
        {
            ThreadPool.GetMinThreads(out system_work_min_thread, out system_io_min_thread);
        }

        /// <summary>
        /// スレッドプールの現在の最小スレッド数を取得する。
        /// </summary>
        public static void GetSystemThreadPoolMinThreads(out int workerThreads, out int completionPortThreads)
        {
            // Reads the current values, which after a Set call may differ from
            // system_work_min_thread and system_io_min_thread.
            ThreadPool.GetMinThreads(out workerThreads, out completionPortThreads);
        }

        /// <summary>
        /// スレッドプールの最小スレッド数を設定値にする(システムの値より小さくはしない)。
        /// </summary>
        public void SetThreadPoolMinThreads()
        {
            SetMinThreads(this.MinWorkerThreads, this.MinCompletionPortThreads);
        }

        /// <summary>
        /// スレッドプールの最小スレッド数を Fast タイムラプス用の設定値にする(システムの値より小さくはしない)。
        /// </summary>
        public void SetThreadPoolMinThreadsForFastTime()
        {
            SetMinThreads(this.MinWorkerThreadsForFastTime, this.MinCompletionPortThreadsForFastTime);
        }

        private static void SetMinThreads(int worker, int completionPort)
        {
            // Example: with a recorded worker minimum of 8, a configured 32 gives 32 and a
            // configured 4 gives 8. ThreadPool.SetMinThreads returns false when it rejects the
            // values, for example above the pool's maximums. The exception message shows the
            // configured values from before raising.
            if (!ThreadPool.SetMinThreads(Math.Max(worker, system_work_min_thread), Math.Max(completionPort, system_io_min_thread)))
            {
                throw new InvalidOperationException("ThreadPool.SetMinThreads failed: " + worker + ", " + completionPort);
            }
        }

        /// <summary>
        /// インスタンスを取得します(属性はすべて必須)。
        /// </summary>
        public static MinThreadParameter GetInstance(XElement element)
        {
            // Only the two normal minimums are required, since the int cast throws when they are
            // absent. The Fast time-lapse values fall back to 64, the same as the property
            // defaults.
            XNamespace ns = ICMSchemaUtil.NS;
            return new MinThreadParameter
            {
                MinWorkerThreads = (int)element.Attribute(ns + nameof(MinWorkerThreads)),
                MinCompletionPortThreads = (int)element.Attribute(ns + nameof(MinCompletionPortThreads)),
                MinWorkerThreadsForFastTime = (int?)element.Attribute(ns + nameof(MinWorkerThreadsForFastTime)) ?? 64,
                MinCompletionPortThreadsForFastTime = (int?)element.Attribute(ns + nameof(MinCompletionPortThreadsForFastTime)) ?? 64,
            };
        }

        /// <summary>
        /// XElement を取得します。
        /// </summary>
        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + nameof(MinWorkerThreads), this.MinWorkerThreads);
            element.SetAttributeValue(ns + nameof(MinCompletionPortThreads), this.MinCompletionPortThreads);
            element.SetAttributeValue(ns + nameof(MinWorkerThreadsForFastTime), this.MinWorkerThreadsForFastTime);
            element.SetAttributeValue(ns + nameof(MinCompletionPortThreadsForFastTime), this.MinCompletionPortThreadsForFastTime);
            return element;
        }

        /// <summary>
        /// デフォルト値を生成します。
        /// </summary>
        public static MinThreadParameter GenDefault()
        {
            // The Fast time-lapse minimums keep their property default of 64.
            return new MinThreadParameter { MinWorkerThreads = 32, MinCompletionPortThreads = 32 };
        }
    }
}
