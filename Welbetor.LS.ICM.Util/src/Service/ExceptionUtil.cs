/*
 * Builds one text from an exception and the chain of its inner exceptions, returned as a
 * StringBuilder so callers can append to it. A null exception gives an empty builder.
 */
using System;
using System.Linq;
using System.Text;

namespace Welbetor.LS.ICM.Util.Service
{
    /// <summary>
    /// Excetpionを扱うクラス
    /// </summary>
    public class ExceptionUtil
    {
        /// <summary>
        /// ExceptionおよびInnerExceptionのメッセージを取得する
        /// </summary>
        /// <param name="e"> 対称とするException </param>
        /// <returns> Exceptionメッセージ </returns>
        public static StringBuilder MakeExceptionAndInnerExceptionMessage(Exception e)
        {
            StringBuilder exceptionMessage = new StringBuilder();
            if (e != null)
            {
                exceptionMessage.Append(@"Exception [ ");
                // Exception.ToString already includes the text of the inner exceptions, so the
                // inner section below repeats them.
                exceptionMessage.Append(e.ToString());
                if (e.InnerException != null)
                {
                    exceptionMessage.Append(@"InnerException [ ");
                    Exception inner = e.InnerException;
                    // The loop walks the whole chain, innermost last, with no separator between
                    // entries, giving text shaped as Exception [ <outer>InnerException [
                    // <inner1><inner2> ] ].
                    while (inner != null)
                    {
                        exceptionMessage.Append(inner.ToString());
                        inner = inner.InnerException;
                    }

                    exceptionMessage.Append(@" ]");
                }

                exceptionMessage.Append(@" ]");
            }

            return exceptionMessage;
        }
    }
}
