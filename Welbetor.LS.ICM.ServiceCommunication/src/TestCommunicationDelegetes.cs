/*
 * Holds the two callbacks that TestCommunicator checks before each request. Dispose sets both to
 * null, after which those requests throw InvalidOperationException until new delegates are
 * assigned.
 */
using System;

namespace Welbetor.LS.ICM.ServiceCommunication
{
    public class TestCommunicationDelegetes : IDisposable
    {
        /// <summary>
        /// 画像生成用のデリゲートです。
        /// </summary>
        public Func<int, int, int> GetImageFunc;
        /// <summary>
        /// 位置情報取得用デリゲートです。
        /// </summary>
        public Func<int, int, int> GetLocationInfoFunc;

        public void Dispose()
        {
            this.GetImageFunc = null;
            this.GetLocationInfoFunc = null;
        }
    }
}
