/*
 * Runs a blocking two-stage stability check on sensors 1 and 2 of
 * DeviceManager.DeviceTemperatureControl2. It samples both once per interval of more than 60 s and
 * pushes each sample to UpdateChart. Stage one collects 60 samples and needs a three-sigma of at
 * most 1 over the last ten rolling windows of Temp1. Stage two collects 30 more and also needs
 * Temp1 and Temp2 within 3 of each other. Each stage is written to a timestamped CSV on the
 * desktop, which ReadCSV parses back for MassUpdate, while StopInspection ends sampling from
 * another thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Devices.DeviceInterface;

namespace Welbetor.LS.ICM.AdjustmentTool.Model
{
    public class TemperatureInspectionModel
    {
        /// <summary>
        /// Holds samples of the current stage only. Init clears it, so the stage-two calculations
        /// index a fresh list starting at 0.
        /// </summary>
        List<TempDataBase> data = new List<TempDataBase>();

        int count;

        /// <summary>
        /// Starts true and is set false only inside StartInspection, so a stop request from an
        /// earlier run is cleared when a new run begins.
        /// </summary>
        bool isStop = true;
        StreamWriter sw;

        public Action<DateTime, float, float> UpdateChart { get; set; }
        public Action<List<TempDataBase>> MassUpdate { get; set; }
        public Action SetMinMaxChart { get; set; }
        public IDeviceManageable DeviceManager { get; set; }

        string fileName;
        public TemperatureInspectionModel(IDeviceManageable device)
        {
            DeviceManager = device;
        }

        public TemperatureInspectionResult StartInspection()
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

            // The file name is TemperatureInspection followed by the start time as
            // yyyyMMdd_HHmmss, and both stages write to this one file.
            fileName = Path.Combine(desktop, "TemperatureInspection" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv");
            Init();

            DateTime dt = DateTime.Now;
            isStop = false;
            // Polls every 100 ms but samples only when more than 60 s have passed since dt. Since
            // dt starts at the run start, the 60 samples take just over an hour.
            while (!isStop && count < 60)
            {
                System.Threading.Thread.Sleep(100);

                if ((DateTime.Now - dt).TotalSeconds > 60)
                {
                    try
                    {
                        //60秒に1回
                        dt = DateTime.Now;
                        TempDataBase tempDataBase = new TempDataBase();
                        tempDataBase.Time = dt;

                        float temp1 = 0;
                        float temp2 = 0;
                        var TempStatue = EThermoSensorStatus.NULL;
                        var TempStatue2 = EThermoSensorStatus.NULL;

                        // The sensors are read by index 1 and 2, and their statuses are checked
                        // only after the sample has been stored and charted.
                        DeviceManager.DeviceTemperatureControl2.GetCurrentTemperature(1, out temp1, out TempStatue);
                        DeviceManager.DeviceTemperatureControl2.GetCurrentTemperature(2, out temp2, out TempStatue2);

                        tempDataBase.Temp1 = temp1;
                        tempDataBase.Temp2 = temp2;


                        data.Add(tempDataBase);

                        UpdateChart(tempDataBase.Time, tempDataBase.Temp1, tempDataBase.Temp2);

                        count++;


                        // Any status other than Ready ends the run: the samples collected so far
                        // are written and Error is returned.
                        if (TempStatue != EThermoSensorStatus.Ready || TempStatue2 != EThermoSensorStatus.Ready)
                        {
                            Write_FirstStage();
                            return TemperatureInspectionResult.Error;
                        }


                    }
                    catch 
                    {
                        // An exception anywhere in the sampling block, including from UpdateChart,
                        // returns Exception without writing the file.
                        return TemperatureInspectionResult.Exception;
                    }
                }

            }
            // A stop request skips the calculation, so the CSV of a stopped run has no verdict
            // columns.
            if (isStop)
            {
                //バッと書き出し
                Write_FirstStage();
                return TemperatureInspectionResult.UserStop;

            }
            //3シグマを計算
            bool isConvergent = Calc_FirstStage();


            //バッと書き出し
            Write_FirstStage();

            // The stage-one CSV is written before the verdict is checked, so a failed run still
            // leaves its samples on disk.
            if (!isConvergent)
            {
                return TemperatureInspectionResult.NG_FIRST;
            }



            // dt is not reset, so the first stage-two sample comes more than 60 s after the last
            // stage-one sample, and 30 samples take about 30 more minutes.
            Init();
            while (!isStop && count < 30)
            {
                System.Threading.Thread.Sleep(100);

                if ((DateTime.Now - dt).TotalSeconds > 60)
                {
                    try
                    {
                        //60秒に1回
                        dt = DateTime.Now;
                        TempDataBase tempDataBase = new TempDataBase();
                        tempDataBase.Time = dt;

                        float temp1 = 0;
                        float temp2 = 0;
                        var TempStatue = EThermoSensorStatus.NULL;
                        var TempStatue2 = EThermoSensorStatus.NULL;

                        DeviceManager.DeviceTemperatureControl2.GetCurrentTemperature(1, out temp1, out TempStatue);
                        DeviceManager.DeviceTemperatureControl2.GetCurrentTemperature(2, out temp2, out TempStatue2);

                        tempDataBase.Temp1 = temp1;
                        tempDataBase.Temp2 = temp2;


                        data.Add(tempDataBase);
                        UpdateChart(tempDataBase.Time, tempDataBase.Temp1, tempDataBase.Temp2);

                        count++;
                        if (TempStatue != EThermoSensorStatus.Ready || TempStatue2 != EThermoSensorStatus.Ready)
                        {
                            Write_SecondStage();
                            return TemperatureInspectionResult.Error;
                        }
                    }
                    catch
                    {
                        return TemperatureInspectionResult.Exception;
                    }
                }

            }


            if (isStop)
            {
                //バッと書き出し
                Write_SecondStage();
                return TemperatureInspectionResult.UserStop;
            }

            //3シグマを計算
            bool isConvergent2 = Calc_SecondStage();



            //バッと書き出し
            Write_SecondStage();

            // The file now holds both stages, so MassUpdate receives all 60 + 30 = 90 rows, parsed
            // back from text rather than taken from data.
            List<TempDataBase> lst = ReadCSV(fileName);
            MassUpdate(lst);

            if (!isConvergent2)
            {
                return TemperatureInspectionResult.NG_SECOND;
            }

            return TemperatureInspectionResult.OK;
        }

        public void StopInspection()
        {
            isStop = true;
        }

        /// <summary>
        /// Counts rows whose verdict column is True. A completed run gives verdicts for 10
        /// stage-one rows and 20 stage-two rows, so reaching 30 means every one of them passed.
        /// </summary>
        public bool ReadCSVAndShowDicision(string filePath)
        {
            List<TempDataBase> lst = ReadCSV(filePath);
            MassUpdate(lst);
            {
                //条件
                int count= lst.Where(item => item.Isconvergent1 == true).ToList().Count;
                if (count >= 30)
                {
                    return true;
                }
            }


                return false;
        }



        void Init()
        {
            count = 0;
            data.Clear();
        }



        bool Calc_FirstStage()
        {
            // Trace: i = 0 gives index 50 with the window data[41] to data[50], and i = 9 gives
            // index 59 with data[50] to data[59]. Only the last ten samples get a verdict, and
            // exactly 60 samples must exist.
            for (int i = 0; i < 10; i++)
            {
                int index = i + 50;


                //平均値の計算
                float sum = 0;
                for (int j = 0; j < 10; j++)
                {
                    sum = sum + data[index - 9 + j].Temp1;
                }
                sum = sum / 10;


                //分散σの計算
                double sum_d = 0;
                for (int j = 0; j < 10; j++)
                {
                    sum_d = sum_d + Math.Pow(data[index - 9 + j].Temp1 - sum, 2);
                }
                // Dividing by 9 (n - 1) gives the sample variance. For example, five 20.0 and five
                // 21.0 values have mean 20.5 and squared deviations of 0.25 each, so the variance
                // is 2.5 / 9 ≈ 0.278, sigma ≈ 0.527 and three-sigma ≈ 1.58, which fails the limit
                // of 1.
                sum_d = sum_d / 9;

                //3σの計算
                data[index].ThreeSigma = 3.0d * Math.Sqrt(sum_d);
                data[index].Isconvergent1 = data[index].ThreeSigma <= 1 ? true : false;
            }

            // Rows without a verdict are ignored, so this is true only if all ten evaluated rows
            // passed.
            return data.Where(item => item.Isconvergent1 != null).All(item => item.Isconvergent1.Value);
        }

        /// <summary>
        /// The loop starts at 10, so the first window is data[1] to data[10], and 20 rows get
        /// verdicts; data[0] is never the end of a window.
        /// </summary>
        bool Calc_SecondStage()
        {

            //最初10件はスルー
            for (int i = 10; i < 30; i++)
            {
                //平均値の計算
                float sum = 0; ;
                for (int j = 0; j < 10; j++)
                {
                    sum = sum + data[i - 9 + j].Temp1;
                }
                sum = sum / 10;


                //分散σの計算
                double sum_d = 0;
                for (int j = 0; j < 10; j++)
                {
                    sum_d = sum_d + Math.Pow(data[i - 9 + j].Temp1 - sum, 2);
                }
                sum_d = sum_d / 9;

                //3σの計算
                data[i].ThreeSigma = 3.0d * Math.Sqrt(sum_d);

                // Diff12 is stored only for evaluated rows. For example, Temp1 25.0 and Temp2 21.5
                // give 3.5, which fails even with a small three-sigma.
                data[i].Diff12 = Math.Abs(data[i].Temp1 - data[i].Temp2);
                data[i].Isconvergent1 = data[i].ThreeSigma <= 1 && data[i].Diff12 <= 3.0 ? true : false;

            }

            return data.Where(item => item.Isconvergent1 != null).All(item => item.Isconvergent1.Value);


        }


        void Write_FirstStage()
        {
            // Overwrites the file (append is false), so stage one always starts a new file. Rows
            // without a verdict carry three fields, and evaluated rows leave the Diff1-2 column
            // empty.
            sw = new StreamWriter(fileName, false, Encoding.GetEncoding("UTF-8"));

            string header = "Time,TC_CURRENTTEMP1,TC_CURRENTTEMP2,Diff1-2,ThreeSigma1OK_NG";
            sw.WriteLine(header);
            foreach (TempDataBase item in data)
            {
                string txt = "";

                if (item.Isconvergent1 == null)
                {
                    txt = item.Time.ToString() + "," + item.Temp1.ToString() + "," + item.Temp2.ToString();
                }
                else
                {
                    txt = item.Time.ToString() + "," + item.Temp1.ToString() + "," + item.Temp2.ToString() + ",," + item.ThreeSigma.ToString() + "," + item.Isconvergent1.ToString();
                }
                sw.WriteLine(txt);
            }
            sw.Close();
        }

        void Write_SecondStage()
        {
            // Appends a second header line, which ReadCSV skips like the first because it contains
            // Time.
            sw = new StreamWriter(fileName, true, Encoding.GetEncoding("UTF-8"));

            string header = "Time,TC_CURRENTTEMP1,TC_CURRENTTEMP2,Diff1-2,ThreeSigma1OK_NG";
            sw.WriteLine(header);
            foreach (TempDataBase item in data)
            {
                string txt = "";

                if (item.Isconvergent1 == null)
                {
                    txt = item.Time.ToString() + "," + item.Temp1.ToString() + "," + item.Temp2.ToString();
                }
                else
                {
                    txt = item.Time.ToString() + "," + item.Temp1.ToString() + "," + item.Temp2.ToString() + "," + item.Diff12.ToString() +"," + item.ThreeSigma.ToString() + "," + item.Isconvergent1.ToString();
                }
                sw.WriteLine(txt);
            }
            sw.Close();
        }

        private List<TempDataBase> ReadCSV(string filePath)
        {
            List<TempDataBase> lst = new List<TempDataBase>();
            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader sr = new StreamReader(fs, Encoding.GetEncoding("UTF-8")))
            {

                string sLine = "";
                while ((sLine = sr.ReadLine()) != null)
                {
                    // Any line containing Time is treated as a header and skipped.
                    if (!sLine.Contains("Time"))
                    {
                        string[] mka = sLine.Split(',');
                        TempDataBase temp = new TempDataBase();


                        // Parsing uses the current culture, matching the ToString calls in the
                        // writers.
                        temp.Time = DateTime.Parse(mka[0]);
                        temp.Temp1 = float.Parse(mka[1]);
                        temp.Temp2 = float.Parse(mka[2]);
                        // Empty or missing trailing fields leave the nullable members null.
                        // Stage-one rows therefore keep Diff12 null, and unevaluated rows keep no
                        // verdict.
                        if (mka.Count() > 3 && mka[3] != "")
                        {
                            temp.Diff12 = float.Parse(mka[3]);
                        }
                        if (mka.Count() > 4 && mka[4] != "")
                        {
                            temp.ThreeSigma = float.Parse(mka[4]);
                        }
                        if (mka.Count() > 5 && mka[5] != "")
                        {
                            temp.Isconvergent1 = bool.Parse(mka[5]);

                        }

                        lst.Add(temp);
                    }



                }
                sr.Close();
            }
            return lst;
        }


    }

    public class TempDataBase
    {
        /// <summary>
        /// All computed values start as null, meaning not evaluated; the CSV writers and the All
        /// checks key on Isconvergent1 being null.
        /// </summary>
        public TempDataBase()
        {
            Isconvergent1 = null;
            Diff12 = null;
            ThreeSigma= null;
        }
        public DateTime Time { get; set; }
        public float Temp1 { get; set; }
        public float Temp2 { get; set; }

        public double? Diff12 { get; set; }
        public double? ThreeSigma { get; set; }

        public bool? Isconvergent1 { get; set; }

        public override string ToString()
        {
            // Returns a fixed label followed by Temp1 with four decimals.
            return "7温度=" + Temp1.ToString("F4");
        }
    }

}
