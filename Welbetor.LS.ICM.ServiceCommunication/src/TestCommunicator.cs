/*
 * Handles image and location requests using a replaceable TestCommunicationDelegetes set. Each
 * request first checks that its matching delegate is assigned and throws InvalidOperationException
 * if it is not. Disposing clears the current set.
 */
using System;

namespace Welbetor.LS.ICM.ServiceCommunication
{
    public class TestCommunicator : IDisposable
    {
        private TestCommunicationDelegetes delegetes = new TestCommunicationDelegetes();

        public TestCommunicationDelegetes Delegetes
        {
            get { return delegetes; }
            // Assigning null makes both requests and Dispose throw NullReferenceException instead.
            set { delegetes = value; }
        }

        /// <summary>
        /// 画像要求メソッドです。
        /// </summary>
        public int GetImage(int a, int b, int c)
        {
            if (delegetes.GetImageFunc == null)
            {
                throw new InvalidOperationException();
            }
            return 10;
        }

        /// <summary>
        /// 位置情報要求メソッドです。
        /// </summary>
        public int GetLocationInfo(int a, int b, int c)
        {
            if (delegetes.GetLocationInfoFunc == null)
            {
                throw new InvalidOperationException();
            }
            return 10;
        }

        public void Dispose()
        {
            // Goes through the property, so it clears whichever set was last assigned, not
            // necessarily the one created with the instance.
            Delegetes.Dispose();
        }
    }
}
