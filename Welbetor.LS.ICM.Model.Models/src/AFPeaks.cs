/*
 * Holds the result of a surface search. AFPeaks keeps the key peak, the target and resulting
 * surfaces, the outcome pattern, the detection mode and the lower and upper cover glass peaks.
 * PeakPattern adds a peak list that AddRange sorts by position, numbers and normalises.
 * AFWavePeakPattern adds wave classification data: a lookup by peak number with a separate entry
 * for number 0, a table filter that drops any stage that would leave nothing, and a builder that
 * writes the C# source for a pattern from raw peak arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// 液面探索結果
    /// </summary>
    public class AFPeaks
    {

        /// <summary>
        /// Only this constructor sets IsBottomDetectAndPlusOffset. Every result that
        /// AFSurfaceDetectionProcess builds goes through it, so the flag is true on those results,
        /// and UseAFCreectedCGThickness then returns true for them in Double mode.
        /// </summary>
        public AFPeaks(PeakInfo mainPeak)
        {
            MainResult = mainPeak;
            this.IsBottomDetectAndPlusOffset = true;
        }

        /// <summary>
        /// Leaves MainResult null and the flag false. An instance built this way needs MainResult
        /// set before CalculateObservOrigin reads MainResult.P.
        /// </summary>
        public AFPeaks()
        {
        }

        public int PeakNum { get; set; }

        /// <summary>
        /// ガラス気付け下面カバーガラスまで探索、かつ、一つ目が底面にあたり、かつ、さらに2つ目を探索する条件のとき true
        /// 具体的には、PeakDetectionMode.Double で 指定液面がガラスlowerの場合で、2つ目の探索を実行するとき
        /// </summary>
        public bool IsBottomDetectAndPlusOffset { get; set; }

        /// <summary>
        /// Outcome classification. IsAFSuccessed treats SampleLost and SecondPeakLost as failures,
        /// with one exception. GetAFWavePeakPatterns filters a pattern table on this value.
        /// </summary>
        public EPattern Pattern { get; set; }

        /// <summary>
        /// キーピーク
        /// </summary>
        public PeakInfo MainResult { get; set; }

        /// <summary>
        /// 結果
        /// </summary>
        public ESurface ResultSurface { get; set; }

        /// <summary>
        /// 目標 Result と一致してない時は Pattern に差異の原因を示す
        /// </summary>
        public ESurface TergetSurface { get; set; }

        /// <summary>
        /// ピーク検出モードを示す
        /// </summary>
        public EPeakDetectionMode PeakDetectionMode { get; set; }

        /// <summary>
        /// "サンプリゴン液面"下側ガラス面の座標
        /// </summary>
        public PeakInfo CoverLower { get; set; }

        /// <summary>
        /// "サンプリゴン液面"上側ガラス面
        /// </summary>
        public PeakInfo CoverUpper { get; set; }

        public EAFFailStatus AFFailStatus { get; set; }
        public override string ToString()
        {
            string.Format("", MainResult);
            return base.ToString();
        }
    }

    /// <summary>
    /// ピーク探索結果
    /// </summary>
    /// <remarks>
    /// <para>
    /// 探索ごとに色々な違いがあるため、共有できるもの = ピーク情報のみ定義。
    /// <list type="bullet">
    ///     <item>
    ///         <description>ImmersionMiss : 培地無、オイル無は "同じ信号"ではあるが、混同しない。</description>
    ///     </item>
    ///     <item>
    ///         <description>MediumAir; "オイル無"（波形 0) 信号の最上波面。 Air を指す。AfGetResult_0 と同一。</description>
    ///     </item>
    /// </list>
    /// </para>
    /// </remarks>
    public class PeakPattern : AFPeaks
    {

        /// <summary>
        /// Backing list exposed directly through PeakInfos. It is sorted and renumbered only inside
        /// AddRange, so peaks added through PeakInfos get no Ix, PosRel or IR.
        /// </summary>
        private List<PeakInfo> peaks = new List<PeakInfo>();
        public PeakPattern()
        {

        }
        /// <summary>
        /// The base constructor sets IsBottomDetectAndPlusOffset to true. The peak list stays
        /// empty, so CoverLower and CoverUpper remain unset.
        /// </summary>
        public PeakPattern(PeakInfo mainPeak) : base(mainPeak) 
        {
            this.MainResult = mainPeak;
        }

        /// <summary>
        /// AddRange sorts, numbers and normalises the peaks. MainResult stays null and
        /// IsBottomDetectAndPlusOffset stays false.
        /// </summary>
        public PeakPattern(IEnumerable<PeakInfo> peaks)
        {
            AddRange(peaks);
        }

        public PeakPattern(params PeakInfo[] peaksA)
        {
            AddRange(peaksA);
        }

        /// <summary>
        /// 探索で検出されたピーク PeakN 対応配列
        /// </summary>
        public List<PeakInfo> PeakInfos { get { return peaks; } }

        /// <summary>
        /// 底面ガラスに対してではなく、"オイル無" 信号基準で Z0 があることもある。
        /// 参照されるようならここに定義する。
        /// </summary>
        public PeakInfo ImmersionMiss { get; set; }

        /// <summary>
        /// "オイル無" 信号す波面。
        /// </summary>
        public PeakInfo MediumAir { get; set; }

        /// <summary>
        /// "レンズ識別文字列"、ファイル名から抽出できる。
        /// </summary>
        public string LensName { get; set; }

        /// <summary>
        /// サンプル種別
        /// </summary>
        public ESampleKindAs SampleKind { get; set; }

        /// <summary>
        /// 絶対位置インデックスを指定すると、該当したピークを返す。≒フィルタ
        /// </summary>
        /// <param name="posIx"></param>
        /// <returns></returns>
        public PeakInfo GetPeakByPosIx(int posIx)
        {
            // After AddRange, Ix runs from 1 to Count without gaps, so 0 or any value above Count
            // returns null. SingleOrDefault would throw only if two entries shared an Ix.
            return PeakInfos.SingleOrDefault(pk => pk.Ix == posIx);
        }

        /// <summary>
        /// AFPeakExtractor が返却するピーク配列を添加した後に呼ぶこと。
        /// </summary>
        /// <param name="peaksA"></param>
        public void AddRange(IEnumerable<PeakInfo> peaksA)
        {
            // New peaks are merged into the existing list, and the whole list is re-sorted and
            // renumbered. A second call therefore can change the Ix, PosRel and IR of peaks added
            // earlier.
            this.peaks.AddRange(peaksA);

            // Sorts ascending by position P, so the first element has the smallest P.
            this.peaks.Sort((x, y) => x.P - y.P);

            // An empty list returns here, before First() and Max(), which would throw on an empty
            // sequence. The cover glass properties are left untouched.
            if (this.peaks.Count <= 0)
            {
                return;
            }
            // The smallest P is the zero point. For P values 1200, 1500 and 1900, Ix becomes 1, 2,
            // 3 and PosRel becomes 0, 300, 700.
            var z0 = this.peaks.First().P;

            int no = 1;
            foreach (PeakInfo pk in this.peaks)
            {
                pk.Ix = no;
                no++;
                pk.PosRel = pk.P - z0;
            }

            var iMax = this.peaks.Max(pi => pi.I);
            foreach (PeakInfo pk in this.peaks)
            {
                pk.IR = ((float)pk.I) / (float)iMax;
            }

            // Runs after sorting, so the cover glass assignment follows position order.
            SetUpperAndLower();
        }


        /// <summary>
        /// Walks the peaks in ascending P order, so when several peaks carry the same surface, the
        /// one with the highest P overwrites the others. AddRange never sets Surface, so this
        /// depends on the caller having set Surface on each PeakInfo.
        /// </summary>
        private void SetUpperAndLower()
        {
            foreach (PeakInfo pk in this.peaks)
            {
                switch (pk.Surface)
                {
                    case ESurface.GlassLower:
                        this.CoverLower = pk;
                        break;
                    case ESurface.GlassUpper:
                        this.CoverUpper = pk;
                        break;
                };
            }
        }
    }



    /// <summary>
    /// 波形・分類パターン。
    /// </summary>
    public class AFWavePeakPattern : PeakPattern
    {
        public AFWavePeakPattern()
        {

        }

        public AFWavePeakPattern(params PeakInfo[] peaks) : base(peaks)
        {
        }

        /// <summary>
        /// 分類するためのCSVファイルの名前（拡張子なし）。
        /// </summary>
        public string WaveCSV
        {
            get;
            set;
        }

        /// <summary>
        /// サンプル名。（デバグ用）<see cref="Welbetor.LS.ICM.Models.ModelData.Schema.SampleContainer.ContainerTypeName"/>値。
        /// </summary>
        public string SampleName
        {
            get;
            set;
        }

        /// <summary>
        /// ピーク番号 0 に対応する情報。
        /// </summary>
        public PeakInfo AF_GETRESULT_0
        {
            get;
            set;
        }

        /// <summary>
        /// ピーク番号に対応する情報を返す。
        /// </summary>
        /// <param name="peakNum"></param>
        /// <returns></returns>
        public PeakInfo GetPeakInfo(int peakNum)
        {
            // Peak number 0 is not stored in PeakInfos. It lives in AF_GETRESULT_0, which the text
            // from MakeConstructString fills from Z0.
            if (peakNum == 0)
            {
                return AF_GETRESULT_0;
            }
            else
            {
                // Matches the readout number N, not the position index Ix. Returns null when no
                // peak matches and throws when two peaks share that N.
                return PeakInfos.SingleOrDefault(pi => pi.N == peakNum);
            }
        }


        /// <summary>
        /// レンズ + サンプル + パターン指定した AFWavePeakPattern を返す。
        /// </summary>
        /// 
        /// <remarks>
        /// <para>レンズ指定、サンプル指定、パターン指定のすべてをキーで絞り込んだ結果が返却される。</para>
        /// <para>指定の指定で絞り込んだ結果が0件なる場合はそのフィルタリングを抜いた結果が返却される。</para>
        /// </remarks>
        /// 
        /// <param name="table">フィルタリングリスト</param>
        /// <param name="lens">オブジェクト検索条件。</param>
        /// <param name="sample">サンプル検索条件。</param>
        /// <param name="pattern">パターン指定条件。EPattern.Undefined で全指定。</param>
        /// <returns></returns>
        public static IEnumerable<AFWavePeakPattern> GetAFWavePeakPatterns(
            IEnumerable<AFWavePeakPattern> table,
            ObjectiveLens lens, SampleContainer sample, EPattern pattern)

        {

            // Filters by lens name. If no row matches, the whole table is used instead.
            IEnumerable<AFWavePeakPattern> analyzePatternsOfLens =
                table.Where(pkinf => pkinf.LensName == lens.ProductInformation.Name);
            // Each Count() enumerates the deferred query. The returned sequence is also deferred,
            // so it is re-evaluated against table whenever the caller enumerates it.
            if (analyzePatternsOfLens.Count() < 1)
            {
                analyzePatternsOfLens = table;
            }

            // A null sample matches no row, so this stage falls back to the lens result.
            IEnumerable<AFWavePeakPattern> analyzePatternsOfSample =
                analyzePatternsOfLens.Where(pkinf => sample != null && pkinf.SampleName == sample.ContainerTypeName);

            if (analyzePatternsOfSample.Count() < 1)
            {
                analyzePatternsOfSample = analyzePatternsOfLens;
            }

            // Undefined keeps every row. Example: the lens stage leaves 3 rows and none match the
            // sample, so all 3 pass on; if one of them is LowSN and LowSN was requested, only that
            // row is returned.
            IEnumerable<AFWavePeakPattern> dstPatterns =
                analyzePatternsOfSample.Where(pkinf => pattern == EPattern.Undefined || pkinf.Pattern == pattern);
            if (dstPatterns.Count() < 1) dstPatterns = analyzePatternsOfSample;

            return dstPatterns;
        }

        /// <summary>
        /// Rows are tested in table order and the first contained string wins. A name containing
        /// both "Oil無" and "正常" returns ImmersionNone. Contains is an ordinal, case-sensitive test,
        /// so "oil無" matches nothing. A name with no match returns Fine.
        /// </summary>
        public static EPattern GetPatternFromFileName(string fileName)
        {
            var strTable = new List<Tuple<string[], EPattern>>();
            strTable.Add(new Tuple<string[], EPattern>(new[] { "培地無", "水無", "MediumNone" }, EPattern.MediumNone));
            strTable.Add(new Tuple<string[], EPattern>(new[] { "培地少", "水少", "MediumShortage" }, EPattern.MediumShortage));
            strTable.Add(new Tuple<string[], EPattern>(new[] { "OIL無", "オイル無", "Oil無", "ImmersionNone" }, EPattern.ImmersionNone));
            strTable.Add(new Tuple<string[], EPattern>(new[] { "OIL切", "Oil切", "ImmersionShort" }, EPattern.ImmersionShort));
            strTable.Add(new Tuple<string[], EPattern>(new[] { "波形割", "割", "Divide" }, EPattern.Divide));
            strTable.Add(new Tuple<string[], EPattern>(new[] { "ノイジ", "Nois" }, EPattern.Noisy));
            strTable.Add(new Tuple<string[], EPattern>(new[] { "S/N", "SN低", "失敗", "LowSN" }, EPattern.LowSN));
            strTable.Add(new Tuple<string[], EPattern>(new[] { "正常", "成功" }, EPattern.Fine));

            foreach (var ptnstrs in strTable)
            {
                foreach (var ptnstr in ptnstrs.Item1)
                {
                    if (fileName.Contains(ptnstr))
                    {
                        return ptnstrs.Item2;
                    }
                }
            }
            return EPattern.Fine;
        }

        public static string MakeConstructString(
            string csvFilename,
            Int32 Z0, Int32[] I, Int32[] Z,
            string lensName, string sampleName)
        {
            string fileNameOnly = System.IO.Path.GetFileNameWithoutExtension(csvFilename);


            var izp = (from i in Enumerable.Range(0, Z.Count())
                       select new { PkNum = i + 1, I = I[i], Z = Z[i] })
                .Where(iz => iz.Z > 0 && iz.I > 0)
                .OrderBy(iz => iz.Z).ToList();

            int z0 = Z.Where(z => z > 0).Min();
            int iMax = I.Max();


            var sb = new System.Text.StringBuilder();
            sb.AppendLine(@"new AFWavePeakPattern(");

            int no = 1;
            // Example: Z = {1500, 1200, 0} and I = {3000, 6000, 0} emit PkNum 2 (Ix 1, IR 1,
            // PosRel 0) and then PkNum 1 (Ix 2, IR 0.5, PosRel 300).
            foreach (var d in izp)
            {
                float ir = ((float)d.I) / (float)iMax;
                int zrel = d.Z - z0;
                var pk = new PeakInfo()
                {
                    N = d.PkNum,
                    P = d.Z,
                    I = d.I,
                    Ix = no,
                    IR = ir,
                    PosRel = zrel
                };
                sb.AppendLine("    " + pk.ToConstructString());

                no++;
            }

            // Removes the last newline and the character before it, which is the comma ending the
            // last "}," line, so the argument list has no trailing comma. If no peak passed the
            // filter, this instead removes the opening parenthesis and its newline.
            int delLen = System.Environment.NewLine.Length + 1;
            sb.Remove(sb.Length - delLen, delLen);
            sb.AppendLine(@")");

            // The full path is searched, so folder names can also decide the pattern.
            var ptn = GetPatternFromFileName(csvFilename);
            // AF_GETRESULT_0 is written with Z0 as its position and 0 as its intensity. The
            // trailing comma fits the text into a collection initializer.
            sb.Append("  { WaveCSV = \"" + fileNameOnly + "\", LensName = \"" + lensName + "\", SampleName = \"" + sampleName + "\", Pattern = EPattern." + ptn + ", AF_GETRESULT_0 = new PeakInfo(" + Z0 + ", 0) },");

            return sb.ToString();
        }
    }
} // end Welbetor.LS.ICM.Model.Models
