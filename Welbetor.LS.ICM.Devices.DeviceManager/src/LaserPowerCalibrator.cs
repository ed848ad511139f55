using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Welbetor.LS.ICM.Devices.DeviceInterface;

namespace Welbetor.LS.ICM.Devices.DeviceManager
{
    /// <summary>
    /// Calibrates the output power of one laser with the laser power monitor. The laser's DAC
    /// value at 100 % intensity (the utility board's upper threshold) is adjusted until the
    /// monitor reads the target power at 100 %, then the output is measured from 0 % to 100 % in
    /// PowerStep_percent steps to judge the linearity. The new threshold is kept in the board's
    /// ROM through SaveMemoryDelig.
    /// </summary>
    public class LaserPowerCalibrator
    {
        /// <summary>Tries of the threshold adjustment before the target counts as not achieved.</summary>
        private const int MaxAdjustCount = 10;

        /// <summary>The adjustment ends when the power is within this ratio of the target.</summary>
        private const double TargetTolerance = 0.01;

        public string WorkingDirectory { get; set; }
        public double MaxPower_mw { get; set; }
        public double MinPower_mw { get; set; }
        public double MaxTargetPower_mw { get; set; }
        public string LightSourceName { get; set; }
        public int LightSourceIndex { get; set; }
        public int AverageCount { get; set; }
        public int PowerStep_percent { get; set; }
        public IBeam DeviceBeam { get; set; }
        public ILaserPowerMonitor DeviceLaserPowerMonitor { get; set; }
        public IUtility DeviceUtility { get; set; }

        /// <summary>Writes the board's memory to its ROM after a successful calibration.</summary>
        public Action SaveMemoryDelig { get; set; }

        /// <summary>(steps done, all steps) after each measuring step.</summary>
        public Action<int, int> ProgressChanged { get; set; }

        public CancellationToken CancelToken { get; set; }

        /// <summary>Thresholds read from the board before the calibration (null until read).</summary>
        public int? OriginalThreshH { get; private set; }
        public int? OriginalThreshL { get; private set; }

        /// <summary>Upper threshold after the calibration.</summary>
        public int ThreshH { get; private set; }

        /// <summary>Power at 100 % intensity after the adjustment [mW].</summary>
        public double SignalHi_mw { get; private set; }

        /// <summary>Largest distance of a measured power from the line through the 0 % and 100 % powers, in % of the 100 % power.</summary>
        public double MaxLinearity_percent { get; private set; }

        public List<LaserLinearityResult> LinearityResults { get; private set; } = new List<LaserLinearityResult>();

        /// <summary>
        /// Reads the laser's thresholds from the utility board.
        /// </summary>
        public void SendCommandOfGettingThresh()
        {
            OriginalThreshH = DeviceUtility.GetLaserThreshH(LightSourceIndex);
            OriginalThreshL = DeviceUtility.GetLaserThreshL(LightSourceIndex);
            ThreshH = OriginalThreshH.Value;
        }

        /// <summary>
        /// Adjusts the 100 % threshold to the target power and measures the linearity. Returns
        /// false, with the reason in message, when the power at 100 % ends outside
        /// MinPower_mw..MaxPower_mw; the original threshold is then put back and nothing is saved.
        /// A cancel throws OperationCanceledException; the laser is switched off in every case.
        /// </summary>
        public bool CalibrateLaserPowerAutomatically(out string message)
        {
            message = string.Empty;
            if (OriginalThreshH == null)
            {
                SendCommandOfGettingThresh();
            }
            int threshL = OriginalThreshL.Value;
            int steps = Math.Max(1, PowerStep_percent);
            int totalCount = MaxAdjustCount + 100 / steps + 2;
            int counter = 0;
            LinearityResults = new List<LaserLinearityResult>();
            MaxLinearity_percent = 0;

            DeviceBeam.SetPower(LightSourceIndex, 1);
            try
            {
                DeviceBeam.SetIntensity(LightSourceIndex, 100);
                int thresh = OriginalThreshH.Value;
                double power = MeasurePower();
                for (int i = 0; i < MaxAdjustCount && Math.Abs(power - MaxTargetPower_mw) > MaxTargetPower_mw * TargetTolerance; i++)
                {
                    if (power <= 0)
                    {
                        break;
                    }
                    // The output grows with the DAC value above the 0 % threshold.
                    int next = threshL + (int)Math.Round((thresh - threshL) * MaxTargetPower_mw / power, MidpointRounding.AwayFromZero);
                    if (next <= threshL || next == thresh)
                    {
                        break;
                    }
                    thresh = next;
                    DeviceUtility.SetLaserThreshH(LightSourceIndex, thresh);
                    // The intensity is set again so that the new threshold takes effect.
                    DeviceBeam.SetIntensity(LightSourceIndex, 100);
                    power = MeasurePower();
                    ProgressChanged?.Invoke(++counter, totalCount);
                }
                counter = MaxAdjustCount;
                ProgressChanged?.Invoke(counter, totalCount);
                ThreshH = thresh;
                SignalHi_mw = power;

                if (power < MinPower_mw || power > MaxPower_mw)
                {
                    DeviceUtility.SetLaserThreshH(LightSourceIndex, OriginalThreshH.Value);
                    ThreshH = OriginalThreshH.Value;
                    message = string.Format(CultureInfo.InvariantCulture,
                        "{0}: the target power {1:F2} mW can not be achieved (measured {2:F2} mW, allowed {3:F2} - {4:F2} mW).",
                        LightSourceName, MaxTargetPower_mw, power, MinPower_mw, MaxPower_mw);
                    return false;
                }

                var measured = new List<Tuple<int, double>>();
                for (int percent = 0; percent <= 100; percent = percent < 100 ? Math.Min(100, percent + steps) : 101)
                {
                    DeviceBeam.SetIntensity(LightSourceIndex, percent);
                    measured.Add(Tuple.Create(percent, MeasurePower()));
                    ProgressChanged?.Invoke(++counter, totalCount);
                }
                double zero = measured.First().Item2;
                double full = measured.Last().Item2;
                foreach (var m in measured)
                {
                    LinearityResults.Add(new LaserLinearityResult
                    {
                        Intensity_percent = m.Item1,
                        LinearOutputValue_mw = m.Item2,
                        IdealStraightLine_mw = zero + (full - zero) * m.Item1 / 100.0,
                    });
                }
                MaxLinearity_percent = full <= 0 ? 0 : LinearityResults.Max(r => Math.Abs(r.LinearOutputValue_mw - r.IdealStraightLine_mw)) / full * 100.0;

                if (ThreshH != OriginalThreshH.Value)
                {
                    SaveMemoryDelig?.Invoke();
                }
                ProgressChanged?.Invoke(totalCount, totalCount);
                return true;
            }
            catch (OperationCanceledException)
            {
                DeviceUtility.SetLaserThreshH(LightSourceIndex, OriginalThreshH.Value);
                ThreshH = OriginalThreshH.Value;
                throw;
            }
            finally
            {
                DeviceBeam.SetIntensity(LightSourceIndex, 0);
                DeviceBeam.SetPower(LightSourceIndex, 0);
            }
        }

        /// <summary>
        /// Writes the thresholds, the power at 100 % and the linearity table into
        /// WorkingDirectory\fileName.
        /// </summary>
        public void WriteResultAsCSVFile(string fileName)
        {
            var c = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            sb.AppendLine("LightSource," + LightSourceName);
            sb.AppendLine("ThreshL," + OriginalThreshL);
            sb.AppendLine("ThreshH(before)," + OriginalThreshH);
            sb.AppendLine("ThreshH(after)," + ThreshH);
            sb.AppendLine(string.Format(c, "TargetPower[mW],{0}", MaxTargetPower_mw));
            sb.AppendLine(string.Format(c, "Power[mW],{0}", SignalHi_mw));
            sb.AppendLine(string.Format(c, "Linearity[%],{0}", MaxLinearity_percent));
            sb.AppendLine("Intensity[%],Output[mW],Ideal[mW]");
            foreach (var r in LinearityResults)
            {
                sb.AppendLine(string.Format(c, "{0},{1},{2}", r.Intensity_percent, r.LinearOutputValue_mw, r.IdealStraightLine_mw));
            }
            Directory.CreateDirectory(WorkingDirectory);
            File.WriteAllText(Path.Combine(WorkingDirectory, fileName), sb.ToString());
        }

        /// <summary>
        /// Average of AverageCount monitor readings; checks the cancel first.
        /// </summary>
        private double MeasurePower()
        {
            CancelToken.ThrowIfCancellationRequested();
            int count = Math.Max(1, AverageCount);
            double sum = 0;
            for (int i = 0; i < count; i++)
            {
                sum += DeviceLaserPowerMonitor.GetPower(LightSourceIndex);
            }
            return sum / count;
        }
    }

    /// <summary>
    /// One point of the linearity measurement.
    /// </summary>
    public class LaserLinearityResult
    {
        public int Intensity_percent { get; set; }
        public double LinearOutputValue_mw { get; set; }
        public double IdealStraightLine_mw { get; set; }
    }
}
