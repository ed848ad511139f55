/*
 * Runs a timed inspection of chamber temperature, CO2 and O2. StartInspection polls every 100 ms,
 * and each time more than interval seconds pass it calls the registered sampling delegates. Each
 * delegate reads the device, appends a sample, updates a rolling 3σ convergence flag and pushes
 * the point to a chart callback. Sampling delegates are paired by index with tick counts in
 * periodList, and the run ends at the largest count or when StopInspection sets isStop. The
 * registered check delegates then judge the latest samples against target bands and store their
 * verdicts in result fields. Setup order is: construct with a DeviceICMManager, assign the chart
 * callbacks, register the delegates, then start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Threading;
using GalaSoft.MvvmLight.Messaging;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Devices.DevicesCommunication;
using Welbetor.LS.ICM.Devices.DeviceInterface;

namespace Welbetor.LS.ICM.AdjustmentTool.Model
{
    public class EnvironmentInspection
    {
        /// <summary>
        /// Left null by the constructor unless it receives a DeviceICMManager; every device call
        /// below dereferences it without a check.
        /// </summary>
        public Welbetor.LS.ICM.Devices.DeviceManager.DeviceICMManager DeviceManager { get; set; }

        /// <summary>
        /// Signature of the judges in checkResultDlegate; StartInspection discards their return
        /// values, so verdicts are read back from tempTestResult, co2TestResult and o2TestResult.
        /// </summary>
        public delegate EnvironmentInspectionResult CheckInspectResult();

        /// <summary>
        /// 定期測定中、期間経過後に実施する処理について渡すデリゲート
        /// </summary>
        public delegate void InspectionDelegate();


        /// <summary>
        /// Seconds required between ticks; because the loop sleeps 100 ms between checks and tests
        /// with a strict greater-than, ticks fall slightly more than interval seconds apart.
        /// </summary>
        public int interval = 1;
        /// <summary>
        /// Overwritten at each start with the largest entry of periodList, so it is the number of
        /// ticks a run lasts unless stopped.
        /// </summary>
        public int period = 60;
        /// <summary>
        /// Ticks completed in the current run; each periodList entry is compared against count + 1.
        /// </summary>
        private int count = 0;
        /// <summary>
        /// A start sets this false and StopInspection sets it true; the loop reads it every 100 ms.
        /// </summary>
        private bool isStop = true;

        /// <summary>
        /// periodList and inspectionDelegate are parallel: entry i of one belongs to entry i of the
        /// other, and StartInspection removes both together, so they must be filled in the same
        /// order with equal lengths. Entries removed during a run stay gone for later runs unless
        /// registered again.
        /// </summary>
        public List<int> periodList = new List<int>();
        public List<InspectionDelegate> inspectionDelegate = new List<InspectionDelegate>();
        /// <summary>
        /// Run once, in order, after the loop ends by time or by stop, but skipped when a sampling
        /// delegate throws.
        /// </summary>
        public List<CheckInspectResult> checkResultDlegate = new List<CheckInspectResult>();

        //温度検査
        public double targetTemp = 37;
        public double tolerance = 1;
        /// <summary>
        /// Subtracted from every temperature reading in TempInspection: a reading of 40.8 with the
        /// default 3.8 is stored as 37.0.
        /// </summary>
        public double mediumOffset = 3.8;
        /// <summary>
        /// Set by CheckTempInspectResult to the time from the first sample to the sample after the
        /// newest one outside targetTemp ±1, or to zero when the check fails.
        /// </summary>
        public TimeSpan settingTime = TimeSpan.Zero;
        public EnvironmentInspectionResult tempTestResult;
        public double amplitude = 0;
        /// <summary>
        /// Mean of the latest judgeRange / 2 temperatures minus targetTemp, set on every check that
        /// has enough samples.
        /// </summary>
        public double offsetTemp = 0;
        public double threeSigma = 0;
        /// <summary>
        /// Cleared at each start; one entry is added per tick.
        /// </summary>
        public List<EMTempDataBase> getTempData = new List<EMTempDataBase>();

        //CO2濃度検査
        public EnvironmentInspectionResult co2TestResult;
        /// <summary>
        /// Receives the last CO2 sample's ThreeSigmaDif; only recorded, not used in the CO2
        /// decision.
        /// </summary>
        public double co2ThreeSigma = 0;
        /// <summary>
        /// The last CO2 sample's ThreeSigma, kept nullable; if it were null, the lifted comparisons
        /// in CheckCO2InspectResult evaluate false and the check fails.
        /// </summary>
        public double? gasCO2ThreeSigma = 0;
        public bool isCO2TestConvergence;
        public List<EMGasConcDataBase> getCO2Data = new List<EMGasConcDataBase>();

        //O2濃度検査
        public EnvironmentInspectionResult o2TestResult;
        public double o2ThreeSigma = 0;
        public bool isO2TestConvergence;
        public List<EMGasConcDataBase> getO2Data = new List<EMGasConcDataBase>();

        /// <summary>
        /// Samples needed before any 3σ or verdict is computed; the history is split into two
        /// windows of judgeRange / 2, which is 10 each with the value 20.
        /// </summary>
        private int judgeRange = 20;

        public bool isTempTestConvergence = false;
        /// <summary>
        /// Index 0 is the simulated CO2 value, raised by 0.52 per tick while it stays at or below
        /// the ceiling in index 1; StartInspection resets index 0 to 0.
        /// </summary>
        public float[] dummyCO2Concentration = new float[2] { 0, 5 };

        /// <summary>
        /// Centre of the CO2 acceptance band; CheckCO2InspectResult accepts this value ±1.
        /// </summary>
        public double targetCO2Concentration;
        public double targetCO2Diff;

        /// <summary>
        /// These callbacks are invoked on every sample without a null check, so each must be
        /// assigned before its sampling method runs.
        /// </summary>
        public Action<DateTime, float> UpdateTempChart { get; set; }
        public Action<DateTime, float> UpdateCO2Chart { get; set; }
        public Action<DateTime, float> UpdateO2Chart { get; set; }

        private bool isDummySerial;

        /// <summary>
        /// Newest gas sample, CO2 or O2, that met the 3σ-difference criterion. Both gas lists write
        /// here, so whichever converged most recently wins. Only StartInspection resets it to null.
        /// </summary>
        public EMGasConcDataBase dataAtConvergence;
        public float currentCO2Concentration;

        /// <summary>
        /// 検査に使用するDeviceManagerを設定する。
        /// </summary>
        /// <param name="device"></param>
        /// <param name="isDummySerial"></param>
        /// 
        public EnvironmentInspection(IDeviceManageable device, bool isDummySerial)
        {
            this.isDummySerial = isDummySerial;
            // Any other IDeviceManageable leaves DeviceManager null, after which CreateComSetting
            // and every sampling call throw NullReferenceException.
            if (device is DeviceICMManager)
            {
                this.DeviceManager = device as DeviceICMManager;
            }
        }

        public void CreateComSetting(string name, int rate)
        {
            // Builds a RemoteDeviceSerial from the given name and rate and hands it to the
            // manager's CreateDeviceChakerBoardObjects; this requires DeviceManager to be set.
            var remote = new RemoteDeviceSerial(name, rate);
            this.DeviceManager.CreateDeviceChakerBoardObjects(remote);
        }

        /// <summary>
        /// 温度検査(通常)を開始する。パラメータ更新及び開始
        /// </summary>
        /// <returns></returns>
        public EnvironmentInspectionResult StartInspection()
        {
            // Blocks the calling thread for the whole run, so StopInspection must come from
            // another thread. Returns NoTarget with nothing registered, Exception as soon as a
            // sampling delegate throws, UserStop when stopped, and otherwise OK. Convergence
            // verdicts are never part of this value.
            EnvironmentInspectionResult result = EnvironmentInspectionResult.OK;

            // Cleared so that a convergence point from an earlier run is not carried into this
            // one; the dummy CO2 ramp also restarts from 0.
            this.dataAtConvergence = null;
            dummyCO2Concentration[0] = 0;

            // Without this guard, Max() on an empty list would throw InvalidOperationException.
            if (periodList.Count() == 0)
            {
                return EnvironmentInspectionResult.NoTarget;
            }

            // 各検査の処理（定期的に実施するもの）
            var start = DateTime.Now;
            count = 0;
            getTempData.Clear();
            getCO2Data.Clear();
            getO2Data.Clear();
            isStop = false;

            period = periodList.Max();
            while ((isStop == false) && (count < period))
            {
                Thread.Sleep(100);
                var span = DateTime.Now - start;
                // start is reset before the delegates run, so their own running time counts toward
                // the next interval.
                if (span.TotalSeconds > interval)
                {
                    try
                    {
                        start = DateTime.Now;
                        // A delegate with period p is removed right after its call on the tick
                        // where count + 1 first exceeds p, that is when count equals p, so it runs
                        // p + 1 times. The delegate with the largest period runs exactly period
                        // times and is never removed, because the loop ends first.
                        for (int i = 0; i < inspectionDelegate.Count(); i++)
                        {
                            inspectionDelegate[i]();
                            if (periodList[i] < (count + 1))
                            {
                                inspectionDelegate.RemoveAt(i);
                                periodList.RemoveAt(i);
                            }
                        }

                        // Advanced only after every delegate of the tick has run.
                        count++;
                    }
                    catch (Exception)
                    {
                        return EnvironmentInspectionResult.Exception;
                    }
                }
            }

            foreach (var method in checkResultDlegate)
            {
                method();
            }

            // Stop takes precedence over OK in the returned value; the checks have already run on
            // whatever samples exist.
            if (isStop)
            {
                result = EnvironmentInspectionResult.UserStop;
            }

            return result;
        }


        /// <summary>
        /// ダミー装置用温度検査を実行
        /// </summary>
        public EnvironmentInspectionResult StartDummyInspection()
        {
            // Same loop and return codes as StartInspection, but inspectionDelegate is ignored.
            // Each tick records the raw board temperature without mediumOffset, and 3σ is never
            // computed, so samples keep ThreeSigma 99 and Isconvergent1 false.
            // CheckTempInspectResult therefore reports NG afterwards. dataAtConvergence and the
            // CO2 ramp are not reset here.
            EnvironmentInspectionResult result = EnvironmentInspectionResult.OK;

            if (periodList.Count() == 0)
            {
                return EnvironmentInspectionResult.NoTarget;
            }

            // 各検査の処理（定期的に実施するもの）
            var start = DateTime.Now;
            count = 0;
            getTempData.Clear();
            getCO2Data.Clear();
            getO2Data.Clear();
            isStop = false;

            period = periodList.Max();
            while (isStop == false && count < period)
            {
                Thread.Sleep(100);
                if ((DateTime.Now - start).TotalSeconds > interval)
                {
                    try
                    {
                        start = DateTime.Now;
                        var isconvergentTmp = new EMTempDataBase();
                        isconvergentTmp.Time = start;
                        isconvergentTmp.ThreeSigma = 99;
                        isconvergentTmp.Isconvergent1 = false;
                        isconvergentTmp.Temp1 = this.DeviceManager.DeviceChakerBoard.GetTemperature();
                        this.getTempData.Add(isconvergentTmp);
                        UpdateTempChart(isconvergentTmp.Time, isconvergentTmp.Temp1);

                        count++;
                    }
                    catch (Exception)
                    {
                        // The failure is kept as the result, and count still advances, so the run
                        // still ends after period ticks; a later stop replaces the result with
                        // UserStop.
                        result = EnvironmentInspectionResult.Exception;
                        count++;
                    }
                }
            }

            foreach (var method in checkResultDlegate)
            {
                method();
            }

            if (isStop)
            {
                result = EnvironmentInspectionResult.UserStop;
            }
            return result;
        }

        /// <summary>
        /// 通電準備
        /// </summary>
        public void SSRCtrlOn()
        {
            // Sends 1 to SSR channels 1, 2, 4 and 5 of DeviceTemperatureControl2; SSRCtrlOff sends
            // 0 to the same four channels, so the two lists must be kept identical.
            DeviceManager.DeviceTemperatureControl2.SetSSRControlOn(1, 1);
            DeviceManager.DeviceTemperatureControl2.SetSSRControlOn(2, 1);
            DeviceManager.DeviceTemperatureControl2.SetSSRControlOn(4, 1);
            DeviceManager.DeviceTemperatureControl2.SetSSRControlOn(5, 1);
        }

        /// <summary>
        /// 温度検査（通常）を中断する。
        /// </summary>
        public void StopInspection()
        {
            // Only raises the flag. The running loop sees it within about 100 ms plus any tick in
            // progress, runs the check delegates, and returns UserStop.
            isStop = true;
        }

        /// <summary>
        /// 通電を停止する。
        /// </summary>
        public void SSRCtrlOff()
        {
            DeviceManager.DeviceTemperatureControl2.SetSSRControlOn(1, 0);
            DeviceManager.DeviceTemperatureControl2.SetSSRControlOn(2, 0);
            DeviceManager.DeviceTemperatureControl2.SetSSRControlOn(4, 0);
            DeviceManager.DeviceTemperatureControl2.SetSSRControlOn(5, 0);
        }

        /// <summary>
        /// 目標温度更新
        /// </summary>
        public void UpdateTrgtTemp()
        {
            // targetTemp is narrowed to float and written to the same four channels that SSRCtrlOn
            // switches.
            DeviceManager.DeviceTemperatureControl2.SetSSRTargetTemperature(1, (float)targetTemp);
            DeviceManager.DeviceTemperatureControl2.SetSSRTargetTemperature(2, (float)targetTemp);
            DeviceManager.DeviceTemperatureControl2.SetSSRTargetTemperature(4, (float)targetTemp);
            DeviceManager.DeviceTemperatureControl2.SetSSRTargetTemperature(5, (float)targetTemp);
        }

        /// <summary>
        /// グラフを更新
        /// </summary>
        public void UpdateGraph()
        {
            // Replays every stored temperature sample into UpdateTempChart in recording order; the
            // callback must be assigned.
            if (getTempData.Count > 0)
            {
                for (int i = 0; i < getTempData.Count; i++)
                {
                    UpdateTempChart(getTempData[i].Time, getTempData[i].Temp1);
                }
            }
        }

        /// <summary>
        /// 温度の収束判定を行う。
        /// </summary>
        /// <returns></returns>
        public EnvironmentInspectionResult CheckTempInspectResult()
        {
            // Returns NG only when fewer than judgeRange samples exist. Otherwise it returns OK
            // even when the check fails, and the actual verdict lies in tempTestResult and
            // isTempTestConvergence.
            EnvironmentInspectionResult result = EnvironmentInspectionResult.OK;

            int count = getTempData.Count();
            float avgTemp = 0;

            if (count < judgeRange)
            {
                //Num 判定の為の取得データ不足エラー
                isTempTestConvergence = false;
                tempTestResult = EnvironmentInspectionResult.NG;
                return EnvironmentInspectionResult.NG;
            }
            else
            {
                // Cast from the nullable field; samples from the judgeRange-th onward carry a
                // computed value, and earlier ones carry the placeholder 99.
                threeSigma = (double)getTempData.Last().ThreeSigma;

                // Mean of the newest judgeRange / 2 samples, the same window CalcThreeSigma uses
                // for the stored 3σ.
                for (int i = count - 1; i >= count - judgeRange / 2; i--)
                {
                    avgTemp = avgTemp + getTempData[i].Temp1;
                }
                avgTemp = avgTemp / (judgeRange / 2);
                this.offsetTemp = avgTemp - this.targetTemp;

                // Passes only if the newest sample is flagged convergent and the whole mean ±3σ
                // band lies inside targetTemp ±1. For example, target 37, mean 37.2 and 3σ 0.3
                // give 36.9 to 37.5, which is inside 36 to 38.
                if ((getTempData.Last().Isconvergent1 == true)
                   && ((avgTemp - threeSigma) >= targetTemp - 1)
                   && ((avgTemp + threeSigma) <= targetTemp + 1))
                {
                    // Scans back to the newest sample outside targetTemp ±1 and measures from the
                    // first sample to the one after it. With 1 s ticks starting at 0 s and the
                    // last outlier at 95 s, the result is 96 s. If no sample ever left the band,
                    // settingTime keeps its previous value.
                    for (int i = count - 1; i >= 0; i--)
                    {
                        if (getTempData[i].Temp1 < targetTemp - 1 || getTempData[i].Temp1 > targetTemp + 1)
                        {
                            this.settingTime = getTempData[i + 1].Time - getTempData[0].Time;
                            break;
                        }
                    }
                    this.isTempTestConvergence = true;
                    tempTestResult = EnvironmentInspectionResult.OK;
                }
                else
                {
                    this.settingTime = TimeSpan.Zero;
                    this.isTempTestConvergence = false;
                    tempTestResult = EnvironmentInspectionResult.NG;
                }
            }
            return result;
        }

        /// <summary>
        /// CO2濃度の収束判定を行う。
        /// </summary>
        /// <returns></returns>
        public EnvironmentInspectionResult CheckCO2InspectResult()
        {
            // Same structure as the temperature check, with the band targetCO2Concentration ±1.
            // Only a data shortage returns NG; the verdict goes to co2TestResult and
            // isCO2TestConvergence.
            EnvironmentInspectionResult result = EnvironmentInspectionResult.OK;

            int count = getCO2Data.Count();
            float avgDifConc = 0;

            if (count < judgeRange)
            {
                //Num 判定の為の取得データ不足エラー
                isCO2TestConvergence = false;
                co2TestResult = EnvironmentInspectionResult.NG;
                return EnvironmentInspectionResult.NG;
            }
            else
            {
                gasCO2ThreeSigma = getCO2Data.Last().ThreeSigma;
                this.co2ThreeSigma = (double)getCO2Data.Last().ThreeSigmaDif;

                for (int i = count - 1; i >= count - (judgeRange / 2); i--)
                {
                    avgDifConc = avgDifConc + getCO2Data[i].Conc;
                }
                avgDifConc = avgDifConc / (judgeRange / 2);
                // Mean of the newest judgeRange / 2 concentrations minus the target.
                this.targetCO2Diff = avgDifConc - this.targetCO2Concentration;

                // For example, with the dummy ramp settled at 4.68 and a target of 5, both windows
                // are constant, 3σ is 0, and 4.68 lies inside 4 to 6, so the check passes.
                if ((getCO2Data.Last().Isconvergent == true)
                     && (avgDifConc - gasCO2ThreeSigma >= targetCO2Concentration - 1)
                     && (avgDifConc + gasCO2ThreeSigma <= targetCO2Concentration + 1))
                {
                    this.isCO2TestConvergence = true;
                    co2TestResult = EnvironmentInspectionResult.OK;
                }
                else
                {
                    this.isCO2TestConvergence = false;
                    co2TestResult = EnvironmentInspectionResult.NG;
                }
            }
            return result;
        }

        /// <summary>
        /// O2濃度の収束判定を行う。
        /// </summary>
        /// <returns></returns>
        public EnvironmentInspectionResult CheckO2InspectResult()
        {
            // Same structure, but the band is fixed at 2 to 4 for the whole mean ±3σ range; the
            // verdict goes to o2TestResult and isO2TestConvergence.
            EnvironmentInspectionResult result = EnvironmentInspectionResult.OK;

            int count = getO2Data.Count();
            float avgConc = 0;

            if (count < judgeRange)
            {
                //Num 判定の為の取得データ不足エラー
                isO2TestConvergence = false;
                o2TestResult = EnvironmentInspectionResult.NG;
                return EnvironmentInspectionResult.NG;
            }
            else
            {
                double? three = getO2Data.Last().ThreeSigma;
                this.o2ThreeSigma = (double)getO2Data.Last().ThreeSigmaDif;

                for (int i = count - 1; i >= count - (judgeRange / 2); i--)
                {
                    avgConc = avgConc + getO2Data[i].Conc;
                }
                avgConc = avgConc / (judgeRange / 2);

                // For example, mean 3.0 with 3σ 0.5 gives 2.5 to 3.5, which is inside 2 to 4, so
                // the check passes; 3σ 1.2 gives 1.8 and fails.
                if ((getO2Data.Last().Isconvergent == true)
                     && (avgConc - three >= 2)
                     && (avgConc + three <= 4))
                {
                    this.isO2TestConvergence = true;
                    o2TestResult = EnvironmentInspectionResult.OK;
                }
                else
                {
                    this.isO2TestConvergence = false;
                    o2TestResult = EnvironmentInspectionResult.NG;
                }
            }
            return result;
        }

        /// <summary>
        /// 温度の検査を行う。
        /// </summary>
        public void TempInspection()
        {
            // One temperature tick. The sample starts as not convergent with a placeholder 3σ of
            // 99, and it must be appended before UpdateTempIsConvergent, which computes over the
            // list and writes to its last entry.
            var now = DateTime.Now;
            var newData = new EMTempDataBase();
            newData.Time = now;
            newData.ThreeSigma = 99;
            newData.Isconvergent1 = false;
            newData.Temp1 = this.DeviceManager.DeviceChakerBoard.GetTemperature() - (float)mediumOffset;

            this.getTempData.Add(newData);
            UpdateTempIsConvergent(this.getTempData);

            UpdateTempChart(newData.Time, newData.Temp1);
        }

        /// <summary>
        /// CO2濃度の検査を行う。
        /// </summary>
        public void CO2Inspection()
        {
            // One CO2 tick, built like TempInspection but storing the board's CO2 reading without
            // an offset.
            var now = DateTime.Now;
            var newData = new EMGasConcDataBase();
            newData.Time = now;
            newData.ThreeSigma = 99;
            newData.Isconvergent = false;
            newData.Conc = this.DeviceManager.DeviceChakerBoard.GetCO2();
            // The explicit cast throws InvalidCastException if DeviceGasMixer does not implement
            // ISerialDevice. With a dummy mixer, the reading is replaced by a ramp of 0.52, 1.04
            // and so on, reaching 4.68 after nine ticks; the next step, 5.20, would exceed the
            // ceiling of 5, so the value holds there.
            if (this.DeviceManager.DeviceGasMixer != null && ((ISerialDevice)this.DeviceManager.DeviceGasMixer).IsDummy == true)
            {
                if (dummyCO2Concentration[0] + 0.52f <= dummyCO2Concentration[1])
                {
                    dummyCO2Concentration[0] = dummyCO2Concentration[0] + 0.52f;
                }
                newData.Conc = dummyCO2Concentration[0];
            }
            currentCO2Concentration = newData.Conc;

            this.getCO2Data.Add(newData);
            UpdateGasConcIsConvergent(this.getCO2Data);

            UpdateCO2Chart(newData.Time, newData.Conc);
        }

        /// <summary>
        /// O2濃度の検査を行う。
        /// </summary>
        public void O2Inspection()
        {
            // One O2 tick, built the same way from the board's O2 reading, with no dummy
            // substitution.
            var now = DateTime.Now;
            var newData = new EMGasConcDataBase();
            newData.Time = now;
            newData.ThreeSigma = 99;
            newData.Isconvergent = false;
            newData.Conc = this.DeviceManager.DeviceChakerBoard.GetO2();

            this.getO2Data.Add(newData);
            UpdateGasConcIsConvergent(this.getO2Data);

            UpdateO2Chart(newData.Time, newData.Conc);
        }

        /// <summary>
        /// 温度について、収束判定を更新する。
        /// </summary>
        /// <param name="dataList">温度記録のデータリスト</param>
        private void UpdateTempIsConvergent(List<EMTempDataBase> dataList)
        {
            // Both windows reach back judgeRange samples, so with fewer the loops in
            // CalcThreeSigma would index below zero; until then samples keep their placeholders.
            if (dataList.Count() >= judgeRange)
            {
                CalcThreeSigma(dataList);
            }
        }

        /// <summary>
        /// 濃度について、収束判定を更新する。
        /// </summary>
        /// <param name="dataList">濃度記録のデータリスト</param>
        private void UpdateGasConcIsConvergent(List<EMGasConcDataBase> dataList)
        {
            // Same guard for the gas lists, protecting the index loops in
            // CalcThreeSigmaVerGasConc.
            if (dataList.Count() >= judgeRange)
            {
                CalcThreeSigmaVerGasConc(dataList);
            }
        }

        /// <summary>
        /// 3σ計算を行い、TempDateBaseのリストへ登録する。
        /// </summary>
        /// <param name="dataList">温度記録のデータリスト</param>
        private void CalcThreeSigma(List<EMTempDataBase> dataList)
        {
            // Takes the population standard deviation (divided by n) of the newest judgeRange / 2
            // temperatures and of the judgeRange / 2 before them, then triples each. The newest
            // sample gets the recent window's 3σ and the absolute difference between the two. For
            // example, recent values alternating 36.9 and 37.1 give mean 37, variance 0.01 and 3σ
            // 0.3; an older 3σ of 0.1 gives a difference of 0.2.
            int count = dataList.Count();
            double time = 0;
            double threeSigma0 = 0;
            double threeSigma1 = 0;
            double ave = 0;
            double pwr = 0;

            for (int i = count - 1; i >= count - (judgeRange / 2); i--)
            {
                ave = ave + dataList[i].Temp1;
            }
            ave = ave / (judgeRange / 2);
            for (int i = count - 1; i >= count - (judgeRange / 2); i--)
            {
                pwr = pwr + Math.Pow((dataList[i].Temp1 - ave), 2.0);
            }
            pwr = pwr / (judgeRange / 2);
            threeSigma0 = 3 * Math.Sqrt(pwr);

            ave = 0;
            pwr = 0;
            for (int i = count - (judgeRange / 2) - 1; i >= count - judgeRange; i--)
            {
                ave = ave + dataList[i].Temp1;
            }
            ave = ave / (judgeRange / 2);
            for (int i = count - (judgeRange / 2) - 1; i >= count - judgeRange; i--)
            {
                pwr = pwr + Math.Pow((dataList[i].Temp1 - ave), 2.0);
            }
            pwr = pwr / (judgeRange / 2);
            threeSigma1 = 3 * Math.Sqrt(pwr);

            time = threeSigma0 - threeSigma1;

            if (time < 0) time = time * (-1);

            dataList.Last().ThreeSigmaDif = time;
            dataList.Last().ThreeSigma = threeSigma0;

            // A difference under 0.3 marks the sample convergent; nothing here sets the flag back
            // to false, so otherwise it keeps the false the caller assigned.
            if (time < (0.3))//時間差分で収束
            {
                dataList.Last().Isconvergent1 = true;
            }
        }

        /// <summary>
        /// 3σ計算を行い、GasConcDateBaseのリストへ登録する。
        /// </summary>
        /// <param name="dataList">GasConc記録のデータリスト</param>
        private void CalcThreeSigmaVerGasConc(List<EMGasConcDataBase> dataList)
        {
            // Same two windows and the same 0.3 threshold as CalcThreeSigma, applied to Conc
            // values.
            int count = dataList.Count();
            double time = 0;
            double threeSigma0 = 0;
            double threeSigma1 = 0;
            double ave = 0;
            double pwr = 0;


            for (int i = count - 1; i >= count - (judgeRange / 2); i--)
            {
                ave = ave + dataList[i].Conc;
            }
            ave = ave / (judgeRange / 2);

            for (int i = count - 1; i >= count - (judgeRange / 2); i--)
            {
                pwr = pwr + Math.Pow((dataList[i].Conc - ave), 2.0);
            }
            pwr = pwr / (judgeRange / 2);
            threeSigma0 = 3 * Math.Sqrt(pwr);
            ave = 0;
            pwr = 0;
            for (int i = count - (judgeRange / 2) - 1; i >= count - judgeRange; i--)
            {
                ave = ave + dataList[i].Conc;
            }
            ave = ave / (judgeRange / 2);

            for (int i = count - (judgeRange / 2) - 1; i >= count - judgeRange; i--)
            {
                pwr = pwr + Math.Pow((dataList[i].Conc - ave), 2.0);
            }
            pwr = pwr / (judgeRange / 2);
            threeSigma1 = 3 * Math.Sqrt(pwr);


            time = threeSigma0 - threeSigma1;

            if (time < 0) time = time * (-1);

            dataList.Last().ThreeSigmaDif = time;
            dataList.Last().ThreeSigma = threeSigma0;
            // At this point ave holds the older window's mean, so Average records the mean of the
            // 11th to 20th newest samples (with judgeRange 20), not the latest ones.
            dataList.Last().Average = ave;

            if (time < (0.3))//時間差分で収束
            {
                dataList.Last().Isconvergent = true;
                // This field is shared by the CO2 and O2 lists.
                this.dataAtConvergence = dataList.Last();
            }
        }
    }

    /// <summary>
    /// 定期測定(1 tick)における温度 集計データ
    /// </summary>
    public class EMTempDataBase
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public EMTempDataBase()
        {
            // ThreeSigmaDif also stays null until CalcThreeSigma fills it; the sampling methods
            // immediately overwrite these two with 99 and false.
            Isconvergent1 = null;
            ThreeSigma = null;
        }
        /// <summary>
        /// 測定時刻
        /// </summary>
        public DateTime Time { get; set; }

        /// <summary>
        /// 温度
        /// </summary>
        public float Temp1 { get; set; }

        /// <summary>
        /// フィルタ後温度
        /// </summary>
        public float FilterTemp { get; set; }

        /// <summary>
        /// 3σ
        /// </summary>
        public Nullable<double> ThreeSigma { get; set; }

        /// <summary>
        /// 収束判定
        /// </summary>
        public Nullable<Boolean> Isconvergent1 { get; set; }

        /// <summary>
        /// 3σ変化量
        /// </summary>
        public Nullable<double> ThreeSigmaDif { get; set; }
    }

    /// <summary>
    /// 定期測定(1 tick)におけるガス濃度 集計データ
    /// </summary>
    public class EMGasConcDataBase
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public EMGasConcDataBase()
        {
            // Same initial state as EMTempDataBase; Average and ThreeSigmaDif stay null until
            // CalcThreeSigmaVerGasConc fills them.
            Isconvergent = null;
            ThreeSigma = null;
        }
        /// <summary>
        /// 測定時刻
        /// </summary>
        public DateTime Time { get; set; }

        /// <summary>
        /// 濃度
        /// </summary>
        public float Conc { get; set; }

        /// <summary>
        /// 3σ
        /// </summary>
        public Nullable<double> ThreeSigma { get; set; }

        /// <summary>
        /// 収束判定
        /// </summary>
        public Nullable<Boolean> Isconvergent { get; set; }

        /// <summary>
        /// 3σ変化量
        /// </summary>
        public Nullable<double> ThreeSigmaDif { get; set; }

        public Nullable<double> Average { get; set; }
    }


    //Temperature Controller側にあるInspectionListはWFがdllを参照していないため、尊重
    [Serializable]
    public class CommandList : List<ICMCommand>
    {
    }

    /// <summary>
    /// One named command with Japanese and English titles and a list of detail entries; the
    /// constructor does not create Details, so it is null until assigned.
    /// </summary>
    [Serializable]
    public class ICMCommand
    {
        public ICMCommand()
        {
        }
        public string Name { get; set; }
        public string Title_JP { get; set; }
        public string Title_EN { get; set; }
        public List<ICMCommandDetail> Details { get; set; }
    }

    [Serializable]
    public class ICMCommandDetail
    {
        /// <summary>
        /// Pairs a Detail string with Japanese and English function and comment texts.
        /// </summary>
        public ICMCommandDetail()
        {
        }

        public string Detail { get; set; }

        public string Function_JP { get; set; }
        public string Function_EN { get; set; }
        public string Comment_JP { get; set; }
        public string Comment_EN { get; set; }
    }
}
