/*
 * Finds peaks in an integer signal and reports up to ten of them, each as a position and a
 * smoothed height. Analyze copies the input into a zero-padded working buffer. AnalyzePeak smooths
 * it with a first odd-width moving average and walks it with a rise/fall state machine, passing
 * each rise-then-fall span to RecordPeakList, which keeps at most ten ordered by height. SortPeak
 * puts the strongest PeakNum peaks in position order, and Analyze then re-measures each peak's top
 * with a second window through FindMaxIndex. PrintAnalyzePeak fills both smoothed curves and
 * PritPeak converts positions to output values; all share state through instance fields, so
 * Analyze must call them in this order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// Each Analyze call clears the peak lists and allocates fresh output arrays, so arrays
    /// returned by an earlier call are not overwritten by a later one.
    /// </summary>
    public class AFAnalyzer
    {
        /// <summary>
        /// Added to every reported position in PritPeak.
        /// </summary>
        private int StartPulse;

        private int RecLen;

        /// <summary>
        /// Number of real samples in AFBuf; smoothing and peak searches are bounded by this count
        /// rather than by the padded buffer length.
        /// </summary>
        private int BufCount;

        private int Offset;

        /// <summary>
        /// PritPeak scales each position by Interval + 1.
        /// </summary>
        private int Interval;

        /// <summary>
        /// Window widths in samples (smooth width divided by bin); each user rounds an even width
        /// down to odd, e.g. 6 becomes 5, and 0 becomes 1.
        /// </summary>
        private int AverageNum1;

        private int AverageNum2;

        /// <summary>
        /// How many of the highest peaks SortPeak reorders by position.
        /// </summary>
        private int PeakNum;

        private int[] AFBuf;

        /// <summary>
        /// Counts recorded peaks up to PEAK_LIST_SIZE, so it tracks PeakList.Count; Analyze and
        /// PritPeak use it as the peak count.
        /// </summary>
        private int PeakListSize;

        /// <summary>
        /// The state machine compares the current smoothed value with the one four samples earlier,
        /// kept in a ring buffer of this size.
        /// </summary>
        private int PEAK_SEARCH_SPAN = 5;

        /// <summary>
        /// A smoothed value must differ from that earlier value by more than this to count as a
        /// rise or fall; Analyze also uses it to size ZResult and IResult.
        /// </summary>
        private int PEAK_SEARCH_THRESH = 10;

        private int PEAK_LIST_SIZE = 10;

        private int[] SmoothBuf1;

        private int[] SmoothBuf2;

        /// <summary>
        /// One slot per reported peak; slots past PeakListSize stay 0.
        /// </summary>
        private int[] ZResult;

        private int[] IResult;

        /// <summary>
        /// Kept sorted by Point1.I, highest first, while peaks are recorded.
        /// </summary>
        private List<PeakParameter> PeakList;

        private List<PeakParameter> PeakList2;

        /// <summary>
        /// Holds the peaks that SortPeak sets aside; only Analyze clears it.
        /// </summary>
        private List<PeakParameter> PeakList3;

        public AFAnalyzer() 
        {
            PeakList = new List<PeakParameter>();
            PeakList2 = new List<PeakParameter>();
            PeakList3 = new List<PeakParameter>();
        }

        public void Analyze(int[] data, int startPulse, int recLen, int offset, int interval, int smooth1, int smooth2, int peakNUM, int bin, out int[] smooth1Buf, out int[] smooth2Buf, out int[] zResult, out int[] iResult)
        {
            // The working buffer is at least 12000 long; slots past data.Length stay 0.
            int num = ((12000 > data.Length) ? 12000 : data.Length);
            int[] array = new int[num];
            Array.Copy(data, array, data.Length);
            AFBuf = array;
            StartPulse = startPulse;
            BufCount = data.Length;
            RecLen = recLen;
            Offset = offset;
            Interval = interval;
            // Integer division, e.g. smooth1 20 with bin 4 gives a 5-sample window.
            AverageNum1 = smooth1 / bin;
            AverageNum2 = smooth2 / bin;
            PeakNum = peakNUM;
            SmoothBuf1 = new int[num];
            SmoothBuf2 = new int[num];
            ZResult = new int[PEAK_SEARCH_THRESH];
            IResult = new int[PEAK_SEARCH_THRESH];
            PeakList.Clear();
            PeakList2.Clear();
            PeakList3.Clear();
            PeakListSize = 0;
            AnalyzePeak(array, BufCount, AverageNum1);
            SortPeak();
            // Re-measures each peak between its Point0 and Point2 with the second window on the
            // raw buffer; only Point1 is replaced.
            for (int i = 0; i < PeakListSize; i++)
            {
                PeakParameter peakParameter = PeakList[i];
                int[] aFBuf = AFBuf;
                int bufCount = BufCount;
                int I;
                int Z;
                FindMaxIndex(aFBuf, bufCount, PeakList[i].Point0.Z, PeakList[i].Point2.Z, AverageNum2, out I, out Z);
                peakParameter.Point1.I = I;
                peakParameter.Point1.Z = Z;
                PeakList2.Add(peakParameter);
            }
            // PeakList takes the refined peaks in the order SortPeak left them.
            PeakList.Clear();
            foreach (PeakParameter item in PeakList2)
            {
                PeakList.Add(item);
            }
            // Receives BufCount as its length, so both smoothed curves cover exactly the input
            // samples.
            PrintAnalyzePeak(BufCount, StartPulse);
            PritPeak(bin);
            smooth1Buf = SmoothBuf1;
            smooth2Buf = SmoothBuf2;
            zResult = ZResult;
            iResult = IResult;
        }

        private void AnalyzePeak(int[] buf, int buflen, int smooth1)
        {
            int num2 = smooth1;
            int num3 = 0;
            int num4 = 0;
            int num5 = 0;
            PeakParameter newPeakParameter = default(PeakParameter);
            // Half-width of the window, e.g. 5 gives 2 on each side.
            int num6 = (num2 - 1) / 2;
            num2 = num6 * 2 + 1;
            // buf[0] is counted num6 extra times so the window at position 0 is padded by
            // repeating the first sample.
            int num7 = buf[0] * num6;
            for (int i = 0; i <= num6; i++)
            {
                num7 += buf[i];
            }
            int[] array = new int[PEAK_SEARCH_SPAN];
            for (int j = 0; j < buflen; j++)
            {
                // Stores the average for j before sliding the sum to j + 1.
                array[j % PEAK_SEARCH_SPAN] = num7 / num2;
                // Near each end the sample leaving or entering the window is replaced by buf[0] or
                // buf[buflen - 1], matching the padding at the start.
                if (j < num6)
                {
                    num7 += buf[j + num6 + 1] - buf[0];
                }
                else if (j < buflen - num6 - 1)
                {
                    num7 += buf[j + num6 + 1] - buf[j - num6];
                }
                else
                {
                    num7 += buf[buflen - 1] - buf[j - num6];
                }
                // Comparisons start only once five averages exist.
                if (j <= PEAK_SEARCH_SPAN - 2)
                {
                    continue;
                }
                // num4 is the average from four samples back, num5 the current one.
                num4 = array[(j + 1 - PEAK_SEARCH_SPAN) % PEAK_SEARCH_SPAN];
                num5 = array[j % PEAK_SEARCH_SPAN];
                switch (num3)
                {
                    // State 0 means no slope seen yet; the first rise or fall sets Point0.
                    case 0:
                        // E.g. an earlier average of 100 and a current one of 115: 115 > 110, so a
                        // rise starts at j.
                        if (num5 > num4 + PEAK_SEARCH_THRESH)
                        {
                            newPeakParameter.Point0.Z = j;
                            newPeakParameter.Point0.I = num5;
                            num3 = 1;
                            break;
                        }
                        if (num5 < num4 - PEAK_SEARCH_THRESH)
                        {
                            newPeakParameter.Point0.Z = j;
                            newPeakParameter.Point0.I = num5;
                            num3 = 2;
                        }
                        break;
                    // State 1 means rising; it waits for a fall.
                    case 1:
                        if (num5 < num4 - PEAK_SEARCH_THRESH)
                        {
                            num3 = 2;
                        }
                        break;
                    // State 2 means falling; the next rise ends the peak at j, its top is searched
                    // between Point0 and Point2, and j becomes Point0 of the next, rising peak.
                    case 2:
                        if (num5 > num4 + PEAK_SEARCH_THRESH)
                        {
                            newPeakParameter.Point2.Z = j;
                            newPeakParameter.Point2.I = num5;
                            FindMaxIndex(buf, buflen, newPeakParameter.Point0.Z, newPeakParameter.Point2.Z, num2, out var I, out var Z);
                            newPeakParameter.Point1.Z = Z;
                            newPeakParameter.Point1.I = I;
                            RecordPeakList(newPeakParameter);
                            newPeakParameter.Point0.Z = j;
                            newPeakParameter.Point0.I = num5;
                            num3 = 1;
                        }
                        break;
                }
            }
            // A fall that never turns back up is closed at the end of the buffer.
            if (num3 == 2)
            {
                newPeakParameter.Point2.Z = buflen;
                newPeakParameter.Point2.I = num5;
                FindMaxIndex(buf, buflen, newPeakParameter.Point0.Z, newPeakParameter.Point2.Z, num2, out var I2, out var Z2);
                newPeakParameter.Point1.Z = Z2;
                newPeakParameter.Point1.I = I2;
                RecordPeakList(newPeakParameter);
            }
        }

        private void FindMaxIndex(int[] array, int length, int start, int end, int avrgSpan, out int I, out int Z)
        {
            int num = 0;
            int num2 = start;
            int num3 = start;
            int num4 = (avrgSpan - 1) / 2;
            avrgSpan = num4 * 2 + 1;
            int num5 = 0;
            // Builds the window sum centred on start, repeating array[0] or array[length - 1]
            // where the window leaves the array.
            for (int i = 0; i <= num4; i++)
            {
                if (start - i >= 0)
                {
                    num5 += array[start - i];
                }
                else
                {
                    num5 += array[0];
                }
            }
            for (int j = 1; j <= num4; j++)
            {
                if (start + j < length)
                {
                    num5 += array[start + j];
                }
                else
                {
                    num5 += array[length - 1];
                }
            }
            for (int k = start; k < end; k++)
            {
                int num6 = num5 / avrgSpan;
                if (k < num4)
                {
                    num5 += array[k + num4 + 1] - array[0];
                }
                else if (k < length - num4 - 1)
                {
                    num5 += array[k + num4 + 1] - array[k - num4];
                }
                else
                {
                    num5 += array[length - 1] - array[k - num4];
                }
                // num starts at 0, so only a positive average sets a new maximum; an equal average
                // moves only the last index, even after lower values in between.
                if (num6 > num)
                {
                    num = num6;
                    num2 = k;
                    num3 = k;
                }
                else if (num6 == num)
                {
                    num3 = k;
                }
            }
            I = num;
            // E.g. averages 3, 7, 7, 5, 7 at k = 10..14 give I = 7 and Z = (11 + 14) / 2 = 12.
            Z = (num2 + num3) / 2;
        }

        private void RecordPeakList(PeakParameter pp)
        {
            // When the list is full, its last entry, the lowest I, is dropped before the new peak
            // is added, whatever the new peak's height.
            if (PeakList.Count == PEAK_LIST_SIZE)
            {
                PeakList.Remove(PeakList.Last());
            }
            PeakList.Add(pp);
            // Sorts by Point1.I in descending order.
            PeakList.Sort((PeakParameter a, PeakParameter b) => -(a.Point1.I - b.Point1.I));
            if (PeakListSize < PEAK_LIST_SIZE)
            {
                PeakListSize++;
            }
        }

        private void SortPeak()
        {
            int num = PeakList.Count();
            int i;
            // Entries from index PeakNum on are the lower peaks; they are set aside, the rest are
            // ordered by Point1.Z ascending, and the set-aside ones are appended in height order.
            // If PeakNum is at least the count, the whole list is ordered by position.
            for (i = PeakNum; i < num; i++)
            {
                PeakList3.Add(PeakList[i]);
            }
            foreach (PeakParameter item in PeakList3)
            {
                PeakList.Remove(item);
            }
            PeakList.Sort((PeakParameter a, PeakParameter b) => a.Point1.Z - b.Point1.Z);
            foreach (PeakParameter item2 in PeakList3)
            {
                PeakList.Add(item2);
            }
        }

        /// <summary>
        /// Computes both smoothed curves in one pass using the same padded sliding sum as
        /// AnalyzePeak, one window per curve.
        /// </summary>
        private void PrintAnalyzePeak(int recLen, int startPulse)
        {
            int num = (AverageNum1 - 1) / 2;
            int num2 = num * 2 + 1;
            int num3 = AFBuf[0] * num;
            for (int i = 0; i <= num; i++)
            {
                num3 += AFBuf[i];
            }
            int num4 = (AverageNum2 - 1) / 2;
            int num5 = num4 * 2 + 1;
            int num6 = AFBuf[0] * num4;
            for (int j = 0; j <= num4; j++)
            {
                num6 += AFBuf[j];
            }
            for (int k = 0; k < recLen; k++)
            {
                SmoothBuf1[k] = num3 / num2;
                SmoothBuf2[k] = num6 / num5;
                if (k < num)
                {
                    num3 += AFBuf[k + num + 1] - AFBuf[0];
                }
                else if (k < recLen - num - 1)
                {
                    num3 += AFBuf[k + num + 1] - AFBuf[k - num];
                }
                else
                {
                    num3 += AFBuf[recLen - 1] - AFBuf[k - num];
                }
                if (k < num4)
                {
                    num6 += AFBuf[k + num4 + 1] - AFBuf[0];
                }
                else if (k < recLen - num4 - 1)
                {
                    num6 += AFBuf[k + num4 + 1] - AFBuf[k - num4];
                }
                else
                {
                    num6 += AFBuf[recLen - 1] - AFBuf[k - num4];
                }
            }
        }

        private void PritPeak(int bin)
        {
            for (int i = 1; i <= PeakListSize; i++)
            {
                int num;
                int num2;
                if (i <= PeakListSize)
                {
                    // E.g. StartPulse 100, Z 50, bin 2, Interval 3 gives 100 + 50 * 2 * 4 = 500.
                    num = StartPulse + PeakList[i - 1].Point1.Z * bin * (Interval + 1);
                    num2 = PeakList[i - 1].Point1.I;
                }
                else
                {
                    num = 239999;
                    num2 = -1;
                }
                IResult[i - 1] = num2;
                ZResult[i - 1] = num;
            }
        }
    }
    internal struct PeakParameterData
    {
        public int I
        {
            get;
            set;
        }

        public int Z
        {
            get;
            set;
        }

        public override string ToString() => "I=" + I + "Z=" + Z;
    }
}
