/*
 * Finds peaks in an integer trace and reports the strongest of them as pulse positions and
 * heights. Analyze is the only entry point: it resets all shared state, then runs a moving-average
 * edge scan (AnalyzePeak, which feeds RecordPeakList), SortPeak, a second refinement pass with the
 * other smoothing width, the smoothed-trace fill (PrintAnalyzePeak) and finally PritPeak, in that
 * order. The fields carry data between these steps, so they only hold meaningful values during and
 * after one Analyze call. Every moving average uses an odd window 2n+1, and a window that runs
 * past an end repeats the first or last sample.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    public class AFAnalyzer
    {
        /// <summary>
        /// A rise or fall is detected by comparing averages that are PEAK_SEARCH_SPAN - 1 = 4
        /// samples apart.
        /// </summary>
        const int PEAK_SEARCH_SPAN = 5;
        /// <summary>
        /// Minimum change of the smoothed value over that span that counts as a rise or fall; it is
        /// also used as the length of the result arrays.
        /// </summary>
        const int PEAK_SEARCH_THRESH = 10;
        /// <summary>
        /// At most this many peaks are kept; when the list is full, each new peak replaces the
        /// weakest one.
        /// </summary>
        const int PEAK_LIST_SIZE = 10;

        private int StartPulse;
        private int RecLen;
        private int BufCount;
        private int Offset;
        private int Interval;
        private int AverageNum1;
        private int AverageNum2;
        private int PeakNum;

        private int[] AFBuf;
        private int PeakListSize;
        private int[] SmoothBuf1;
        private int[] SmoothBuf2;

        private int[] ZResult;
        private int[] IResult;


        /// <summary>
        /// PeakList is kept sorted by descending Point1.I while recording; PeakList2 receives the
        /// refined peaks and PeakList3 the peaks ranked beyond PeakNum.
        /// </summary>
        private List<PeakParameter> PeakList;
        private List<PeakParameter> PeakList2;
        private List<PeakParameter> PeakList3;

        public AFAnalyzer()
        {
            PeakList = new List<PeakParameter>();
            PeakList2 = new List<PeakParameter>();
            PeakList3 = new List<PeakParameter>();
        }

        public void Analyze(int[] data, int startPulse, int recLen, int offset, int interval, int smooth1, int smooth2, int peakNUM, int bin, out int[] smooth1Buf, out int[] smooth2Buf, out int[] zResult, out int[] iResult)
        {
            // The working buffer is at least 12000 long; any entries after the copied data stay 0.
            int maxLength = 12000 > data.Length ? 12000 : data.Length;
            int[] adjustData = new int[maxLength];
            Array.Copy(data, adjustData, data.Length);
            AFBuf = adjustData;
            StartPulse = startPulse;
            BufCount = data.Length;
            RecLen = recLen;
            Offset = offset;
            Interval = interval;
            // Integer division: smooth1 = 9 with bin = 2 gives 4, which the averaging code then
            // reduces to a 3-sample window.
            AverageNum1 = smooth1 / bin;
            AverageNum2 = smooth2 / bin;
            PeakNum = peakNUM;

            SmoothBuf1 = new int[maxLength];
            SmoothBuf2 = new int[maxLength];

            // Ten slots, matching PEAK_LIST_SIZE; slots with no peak remain 0.
            ZResult = new int[PEAK_SEARCH_THRESH];
            IResult = new int[PEAK_SEARCH_THRESH];

            PeakList.Clear();
            PeakList2.Clear();
            PeakList3.Clear();
            PeakListSize = 0;

            AnalyzePeak(adjustData, BufCount, AverageNum1);

            SortPeak();

            // Each kept peak is re-measured between its start and end points using the second
            // smoothing width, keeping the order set by SortPeak.
            for (int i = 0; i < PeakListSize; i++)
            {
                PeakParameter pp = PeakList[i];
                int maxI;
                int maxZ;
                FindMaxIndex(AFBuf, BufCount, PeakList[i].Point0.Z, PeakList[i].Point2.Z, AverageNum2, out maxI, out maxZ);
                pp.Point1.I = maxI;
                pp.Point1.Z = maxZ;
                PeakList2.Add(pp);
            }

            PeakList.Clear();
            foreach (PeakParameter data1 in PeakList2)
                PeakList.Add(data1);

            // Passes BufCount as the length, so both smoothed traces are filled only over the
            // input data.
            PrintAnalyzePeak(BufCount, StartPulse);

            PritPeak(bin);

            smooth1Buf = SmoothBuf1;
            smooth2Buf = SmoothBuf2;
            zResult = ZResult;
            iResult = IResult;
        }

        /// <summary>
        /// Peak 波形解析関数
        /// </summary>
        /// <param name="buf"> Data Check </param>
        /// <param name="buflen"> Data 長さ </param>
        /// <param name="smooth1"> 平滑化回数 </param>
        private void AnalyzePeak(int[] buf, int buflen, int smooth1)
        {
            int i;
            int av_avrg = smooth1;
            int searchSw = 0;
            int befAvrg = 0, curAvrg = 0;
            int threshLevel=PEAK_SEARCH_THRESH;
            PeakParameter peakInfo = new PeakParameter();
            int sum, n;
            int[] saveData = new int[PEAK_SEARCH_SPAN];

            // Forces an odd window: smooth1 = 4 gives n = 1 and a 3-sample window, and 0 or 1
            // gives a window of 1. The initial sum counts buf[0] n extra times to pad the left
            // edge.
            n = (av_avrg - 1) / 2;
            av_avrg = n * 2 + 1;
            sum = buf[0] * n;
            for (i = 0; i <= n; i++)
            {
                sum += buf[i];
            }

            for (i = 0; i < buflen; i++)
            {
                // saveData is a ring of the last 5 averages, so the slot (i - 4) % 5 still holds
                // the value from four samples earlier.
                saveData[i % PEAK_SEARCH_SPAN] = sum / av_avrg;

                // The three branches slide the window by one: while the left edge is padded, the
                // sample dropped is buf[0]; near the right end, buf[buflen - 1] is added.
                if (i < n)
                {
                    sum += buf[i + n + 1] - buf[0];
                }
                else if (i < buflen - n - 1)
                {
                    sum += buf[i + n + 1] - buf[i - n];
                }
                else
                {
                    sum += buf[buflen - 1] - buf[i - n];
                }

                // Peak 探査
                if (i > PEAK_SEARCH_SPAN - 2)
                {
                    befAvrg = saveData[(i + 1 - PEAK_SEARCH_SPAN) % PEAK_SEARCH_SPAN];
                    curAvrg = saveData[i % PEAK_SEARCH_SPAN];

                    // State 0 waits for the first rise or fall, state 1 is on a rising edge, and
                    // state 2 is on a falling edge. A peak is complete when a falling edge is
                    // followed by a rise. Example with threshold 10: averages 100 then 115 are a
                    // rise, and 115 then 100 is a fall.
                    switch (searchSw)
                    {
                        case 0:
                            if (curAvrg > befAvrg + threshLevel)
                            {
                                peakInfo.Point0.Z = i;
                                peakInfo.Point0.I = curAvrg;
                                searchSw = 1;
                            }
                            else if (curAvrg < befAvrg - threshLevel)
                            {
                                peakInfo.Point0.Z = i;
                                peakInfo.Point0.I = curAvrg;
                                searchSw = 2;
                            }

                            break;
                        case 1:
                            if (curAvrg < befAvrg - threshLevel)
                            {
                                searchSw = 2;
                            }
                            break;
                        case 2:
                            //Peak検出成功
                            if (curAvrg > befAvrg + threshLevel)
                            {
                                int maxI;
                                int maxZ;
                                peakInfo.Point2.Z = i;
                                peakInfo.Point2.I = curAvrg;

                                FindMaxIndex(buf, buflen, peakInfo.Point0.Z, peakInfo.Point2.Z, av_avrg, out maxI, out maxZ);
                                peakInfo.Point1.Z = maxZ;
                                peakInfo.Point1.I = maxI;

                                RecordPeakList(peakInfo);

                                // The rise that closes this peak also starts the next one, so the
                                // scan goes straight back to state 1.
                                peakInfo.Point0.Z = i;
                                peakInfo.Point0.I = curAvrg;
                                searchSw = 1;
                            }
                            break;
                    }
                }
            }

            // A trace that ends while still falling closes the last peak at buflen, using the last
            // average compared.
            if (searchSw == 2)
            {
                int maxI;
                int maxZ;
                peakInfo.Point2.Z = i;
                peakInfo.Point2.I = curAvrg;

                FindMaxIndex(buf, buflen, peakInfo.Point0.Z, peakInfo.Point2.Z, av_avrg, out maxI, out maxZ);
                peakInfo.Point1.Z = maxZ;
                peakInfo.Point1.I = maxI;

                RecordPeakList(peakInfo);
            }
        }

        /// <summary>
        /// Data取得
        /// </summary>
        /// <param name="array">配列</param>
        /// <param name="length">配列長さ</param>
        /// <param name="start"> start Offset </param>
        /// <param name="end"> end Offset </param>
        /// <param name="avrgSpan"> 平滑化回数 </param>
        /// <param name="I"> 最大値 </param>
        /// <param name="Z"> 最大値Index </param>
        private void FindMaxIndex(int[] array, int length, int start, int end, int avrgSpan, out int I, out int Z)
        {
            int max = 0;
            int maxStart = start;
            int maxEnd = start;
            int i;
            int sum = 0;
            int avg;
            int n;
            n = (avrgSpan - 1) / 2;
            avrgSpan = n * 2 + 1;

            // Builds the centred window sum at start, with positions before 0 or past length - 1
            // taken from the end samples.
            for (i = 0; i <= n; i++)
            {
                if (start - i >= 0)
                {
                    sum += array[start - i];
                }
                else
                {
                    sum += array[0];
                }
            }

            for (i = 1; i <= n; i++)
            {
                if (start + i < length)
                {
                    sum += array[start + i];
                }
                else
                {
                    sum += array[length - 1];
                }
            }

            // The end index is exclusive. Ties keep the first and last index that reach the
            // maximum, and Z is their midpoint: equal maxima at 20 and 24 give Z = 22.
            for (i = start; i < end; i++)
            {
                avg = sum / avrgSpan;

                if (i < n)
                {
                    sum += array[i + n + 1] - array[0];
                }
                else if (i < length - n - 1)
                {
                    sum += array[i + n + 1] - array[i - n];
                }
                else
                {
                    sum += array[length - 1] - array[i - n];
                }

                if (avg > max)
                {
                    max = avg;
                    maxStart = i;
                    maxEnd = i;
                }
                else if (avg == max)
                {
                    maxEnd = i;
                }
            }
            I = max;
            Z = (maxStart + maxEnd) / 2;
        }

        /// <summary>
        /// Peak リスト記録
        /// </summary>
        /// <param name="pp"> Peak 情報 </param>
        private void RecordPeakList(PeakParameter pp)
        {
            // When the list is full, the last entry (the lowest I) is dropped before adding, so
            // the new peak is always stored, even if it is weaker.
            if (PeakList.Count == PEAK_LIST_SIZE)
            {
                PeakList.Remove(PeakList.Last());
            }

            PeakList.Add(pp);
            // Descending by Point1.I.
            PeakList.Sort((a, b) => -(a.Point1.I - b.Point1.I));

            if (PeakListSize < PEAK_LIST_SIZE)
            {
                PeakListSize++;
            }
        }

        /// <summary>
        /// Peakリスト 並べ替え
        /// </summary>
        private void SortPeak()
        {
            // Keeps the PeakNum strongest peaks and reorders them by position Z. Weaker peaks are
            // appended after them in descending-intensity order. If PeakNum is at least the count,
            // every peak is sorted by position.
            int cnt = PeakList.Count();
            for (int i = PeakNum; i < cnt; i++)
            {
                PeakList3.Add(PeakList[i]);
            }

            foreach (var item in PeakList3)
            {
                PeakList.Remove(item);
            }

            PeakList.Sort((a, b) => a.Point1.Z - b.Point1.Z);

            //PeakNum以下のIndexのPeakを戻す
            foreach (var item in PeakList3)
            {
                PeakList.Add(item);
            }
        }

        /// <summary>
        /// Fills SmoothBuf1 and SmoothBuf2 with moving averages of AFBuf over the first recLen
        /// samples, using the same odd-window and edge-padding rules as AnalyzePeak.
        /// </summary>
        private void PrintAnalyzePeak(int recLen, int startPulse)
        {
            int n = (AverageNum1 - 1) / 2;
            int av1 = n * 2 + 1;
            int m = (AverageNum2 - 1) / 2;
            int av2 = m * 2 + 1;
            int i;
            int sum1 = AFBuf[0] * n;
            for (i = 0; i <= n; i++)
            {
                sum1 += AFBuf[i];
            }
            int sum2 = AFBuf[0] * m;
            for (i = 0; i <= m; i++)
            {
                sum2 += AFBuf[i];
            }

            for (i = 0; i < recLen; i++)
            {

                SmoothBuf1[i] = sum1 / av1;
                SmoothBuf2[i] = sum2 / av2;

                if (i < n)
                    sum1 += AFBuf[i + n + 1] - AFBuf[0];
                else if (i < recLen - n - 1)
                    sum1 += AFBuf[i + n + 1] - AFBuf[i - n];
                else
                    sum1 += AFBuf[recLen - 1] - AFBuf[i - n];

                if (i < m)
                    sum2 += AFBuf[i + m + 1] - AFBuf[0];
                else if (i < recLen - m - 1)
                    sum2 += AFBuf[i + m + 1] - AFBuf[i - m];
                else
                    sum2 += AFBuf[recLen - 1] - AFBuf[i - m];
            }
        }

        /// <summary>
        /// Peak的中
        /// </summary>
        /// <param name="bin"></param>
        private void PritPeak(int bin)
        {
            // Converts each peak's sample index into a pulse position. For example, StartPulse
            // 100, Z 50, bin 2 and Interval 0 give 100 + 50 * 2 * 1 = 200.
            for (int i = 1; i <= PeakListSize; i++)
            {
                int dataZ;
                int dataI;

                if (i <= PeakListSize)
                {
                    dataZ = StartPulse + PeakList[i - 1].Point1.Z * bin * (Interval + 1);
                    dataI = PeakList[i - 1].Point1.I;
                }
                else
                {
                    dataZ = 239999;
                    dataI = -1;
                }

                IResult[i - 1] = dataI;
                ZResult[i - 1] = dataZ;
            }
        }
    }
    struct PeakParameterData
    {
        public int I { get; set; }
        public int Z { get; set; }

        public override string ToString()
        {
            return "I=" + I + "Z=" + Z;
        }
    }
}
