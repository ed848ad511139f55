/*
 * Walks a flat list of WAFSi imaging entries, each tagged with well, area and field indexes, using
 * one cursor that IncrementIndex advances and wraps. The counts and lookups all read the entry
 * under that cursor and filter the list by its well, or by its well and area. Setting the list
 * also sets each entry's Z bottom offset from its area or from the imaging protocol, so the
 * protocol must be in place first.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Models.ModelData.Primitive
{
    [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Wafer")]
    public class WAFSiManage
    {
        //--------------------------------------------------------------------------------
        // フィールドの定義

        // WAFSi形態の撮影フィールドリスト.
        private List<WAFSi> wafSiList;

        // インデックス値.
        private int incIndex;

        //--------------------------------------------------------------------------------
        // 初期化処理

        /// <summary>
        /// WAFSi形態の撮影フィールドリストを用いて、
        /// WAFSiManageクラスのコンストラクタ
        /// </summary>
        /// <param name="list">
        /// WAFSi形態の撮影フィールドリストクラス
        /// </param>
        /// <param name="mes">
        /// 撮影プロトコル
        /// </param>
        public WAFSiManage(List<WAFSi> list, ImagingProtocol mes)
        {
            // MeasurementSetting is assigned first because the WAFSiList setter reads its
            // ZSetting; swapping these lines would read a null protocol.
            this.MeasurementSetting = mes;
            this.WAFSiList = list;
        }

        //--------------------------------------------------------------------------------
        // データ管理用プロパティの定義

        /// <summary>
        /// 撮影情報(WAFSi形態)
        /// </summary>
        public List<WAFSi> WAFSiList
        {
            get
            {
                return this.wafSiList;
            }

            private set
            {
                // Fallback Z for areas without their own BottomAbs_um; ZPosition is a struct, so
                // each area receives its own copy.
                ZPosition zposFromMeasurementSetting = new ZPosition
                {
                    Value_um = this.MeasurementSetting.ZSetting.BottomAbs_um,
                };

                this.wafSiList = value;

                foreach (WAFSi item in this.wafSiList)
                {
                    // The area's own value takes priority over the protocol default; the field
                    // then takes the same offset, so both agree for every entry.
                    item.Area.ZBottomOffset = item.Area.BottomAbs_um.HasValue
                         ? new ZPosition { Value_um = (decimal)item.Area.BottomAbs_um }
                         : zposFromMeasurementSetting;
                    item.Field.BottomOffset = item.Area.ZBottomOffset;
                }
            }
        }

        /// <summary>
        /// 撮影プロトコル
        /// </summary>
        public ImagingProtocol MeasurementSetting { get; set; }

        //--------------------------------------------------------------------------------
        // リストの取得処理

        /// <summary>
        /// 撮影ウェルの数を取得する
        /// </summary>
        /// <returns>撮影データ数（ウェル数）</returns>
        public int GetIndexWellCount()
        {
            int wellCount = 0;
            int tempWellIndex = 0;
            foreach (WAFSi item in this.WAFSiList)
            {
                // Counts each change of WellIndex from the previous entry, starting from 0, so it
                // counts runs in list order. Well indexes 1,1,2,2 give 2, a leading run of 0 adds
                // nothing, and 1,2,1 gives 3.
                if (item.WellIndex != tempWellIndex)
                {
                    tempWellIndex = item.WellIndex;
                    wellCount++;
                }
            }

            return wellCount;
        }

        /// <summary>
        /// インクリメントする
        /// </summary>
        public void IncrementIndex()
        {
            // Cyclic: with 3 entries the cursor goes 0, 1, 2, then back to 0.
            this.incIndex++;
            if (this.WAFSiList.Count() == this.incIndex)
            {
                this.incIndex = 0;
            }
        }

        /// <summary>
        /// 撮影エリアの数を取得する
        /// （撮影プロトコルで設定）
        /// </summary>
        /// <returns>撮影データ数（エリア数）</returns>
        public int GetIndexAreaCountForRec()
        {
            WAFSi wafsi = this.WAFSiList[this.incIndex];
            List<WAFSi> temp = this.WAFSiList.Where(item => wafsi.WellIndex == item.WellIndex)
                                            .ToList();

            int areaCount = 0;
            int tempAreaIndex = 0;
            foreach (WAFSi item in temp)
            {
                // Same run counting as GetIndexWellCount, limited to the current entry's well;
                // area indexes 1,1,2 give 2.
                if (item.AreaIndex != tempAreaIndex)
                {
                    tempAreaIndex = item.AreaIndex;
                    areaCount++;
                }
            }

            return areaCount;
        }

        /// <summary>
        /// 撮影エリアの数を取得する
        /// （撮影プロトコルで設定）
        /// </summary>
        /// <returns>プレビューで表示する、撮影データ数（エリア数）</returns>
        public int GetIndexAreaCountForPreview()
        {
            // Always 1, whatever the list holds.
            return 1;
        }

        /// <summary>
        /// 撮影エリア毎のフィールドの数を取得する
        /// （撮影プロトコルで取得）
        /// </summary>
        /// <returns>撮影データ数</returns>
        public int GetIndexFieldCount()
        {
            WAFSi wafsi = this.WAFSiList[this.incIndex];
            // Counts entries that share both the current well and area, not runs, so list order
            // does not matter here.
            List<WAFSi> temp = this.WAFSiList.Where(item => wafsi.WellIndex == item.WellIndex && wafsi.AreaIndex == item.AreaIndex)
                                             .ToList();
            return temp.Count();
        }

        //--------------------------------------------------------------------------------
        // 撮影の実施情報の取得用の処理

        /// <summary>
        /// 現在のフィールドの撮影実施情報を取得する
        /// </summary>
        /// <returns>撮影情報（WAFSi形態）</returns>
        public WAFSi GetCurrentFieldWAFSi()
        {
            return this.WAFSiList[this.incIndex];
        }

        /// <summary>
        /// エリアの中心のフィールドの撮影実施情報を取得する
        /// </summary>
        /// <returns>撮影情報（WAFSi形態）</returns>
        public WAFSi GetCenterFieldWAFSi()
        {
            WAFSi wafsi = this.WAFSiList[this.incIndex];
            // The returned indexes are zero-based and are compared with EachFieldIndex - 1, so
            // EachFieldIndex counts from 1.
            int[] indexList = wafsi.Area.GetAroundTheCenterAreaIndexes();

            // Picks the current area's fields around its centre, ordered by field index. The clone
            // below starts from the lowest of them, and First throws InvalidOperationException
            // when none match.
            var temp = this.WAFSiList.Where(target => (target.WellIndex == wafsi.WellIndex && target.AreaIndex == wafsi.AreaIndex) &&
                                                      (indexList.Contains(target.EachFieldIndex - 1)))
                                     .OrderBy(target => target.EachFieldIndex).ToList();

            // 中心のWAFSiを取得する.
            WAFSi centerWAFSi = temp.First().Clone() as WAFSi;

            // XYZの座標を上書き.

            centerWAFSi.Field.X = temp.Average(item => item.Field.X);
            // The centre is the mean of the neighbouring fields. For example, X values 10 and 20
            // give 15. Only the clone's coordinates change: WAFSi.Clone copies the Field.
            centerWAFSi.Field.Y = temp.Average(item => item.Field.Y);
            // Z is averaged the same way as X and Y; the new ZPosition carries no Name.
            centerWAFSi.Field.BottomOffset = new ZPosition { Value_um = temp.Average(item => item.Field.BottomOffset.Value_um) };

            return centerWAFSi;
        }
    }
}
