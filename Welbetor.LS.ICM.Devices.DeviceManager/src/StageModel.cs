/*
 * Keeps the current field and autofocus results keyed by stage-position cells: current AF data, AF
 * data moved aside when the lens changes, and soft focus offsets. Keys come from
 * GetFieldCood_pulse, which snaps stage pulses to a grid sized by the static AfSameposDiameter_um,
 * so nearby fields share one entry. Lookups are either exact-cell or nearest-reliable within
 * MaxNearDistance_Pulse. The pulse thresholds are derived from AutoFocusRetry and ObjectiveLens,
 * which must be set before those properties are read. CoordAFOfssetDicCopy moves current results
 * into the before-lens store, where only GetNearFieldDataBeforeObjectiveLens reads them.
 */
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welbetor.LS.ICM.Devices.DeviceManager
{
    /// <summary>
    /// StageModelを監視し、状態変化に伴うイベントを発生します
    /// </summary>
    public class StageModel
    {
        /// <summary>
        /// 現在の計測位置(Field)が変更された時に発生するイベントハンドラです
        /// </summary>
        public event EventHandler CurrentFieldChanged = ((sender, arg) => { });

        /// <summary>
        /// One AutoFocusData per snapped cell; each entry carries the time index and reliability
        /// flag the lookups filter on.
        /// </summary>
        private Dictionary<Coord<int>, AutoFocusData> coordAFOffsetDic = new Dictionary<Coord<int>, AutoFocusData>();

        /// <summary>
        /// Filled by CoordAFOfssetDicCopy and searched only by GetNearFieldDataBeforeObjectiveLens.
        /// </summary>
        private Dictionary<Coord<int>, AutoFocusData> coordAFOffsetDicBeforeObjectiveLens = new Dictionary<Coord<int>, AutoFocusData>();

        private Dictionary<Coord<int>, ZPosition> coordSoftFocusOffsetDic = new Dictionary<Coord<int>, ZPosition>();

        /// <summary>
        /// 現在の計測位置(Field)
        /// </summary>
        private Field currentField;

        /// <summary>
        /// 現在の計測位置(Field)
        /// </summary>
        public Field CurrentField
        {
            get
            {
                return currentField;
            }
            set
            {
                this.currentField = value;
                // Raised on every assignment, including null from InvalidateStagePosition, so
                // handlers must accept a null CurrentField.
                CurrentFieldChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The stage was moved away from the current field (for example to the water supply
        /// position): no field is current until the next move sets one.
        /// </summary>
        public void InvalidateStagePosition()
        {
            CurrentField = null;
        }

        /// <summary>
        /// The setter swaps the dictionary object itself; callers holding the old reference keep
        /// seeing the old contents.
        /// </summary>
        public Dictionary<Coord<int>, AutoFocusData> CoordAFOffsetDic
        {
            get
            {
                return coordAFOffsetDic;
            }
            set
            {
                this.coordAFOffsetDic = value;
            }
        }

        public Dictionary<Coord<int>, AutoFocusData> CoordAFOffsetDicBeforeObjectiveLens
        {
            get
            {
                return coordAFOffsetDicBeforeObjectiveLens;
            }
            set
            {
                this.coordAFOffsetDicBeforeObjectiveLens = value;
            }
        }

        public Dictionary<Coord<int>, ZPosition> CoordSoftFocusOffsetDic
        {
            get
            {
                return coordSoftFocusOffsetDic;
            }
            set
            {
                this.coordSoftFocusOffsetDic = value;
            }
        }


        /// <summary>
        /// Each flag clears its group independently. The AF flag clears both AF dictionaries, and
        /// neither flag touches the recorded lens mag values.
        /// </summary>
        public void CoordAFOffsetDicClear(bool isResetAFOffsetDic = true, bool isResetSoftFocusOffsetDic = true)
        {
            if (isResetAFOffsetDic)
            {
                this.CoordAFOffsetDic.Clear();
                this.CoordAFOffsetDicBeforeObjectiveLens.Clear();
            }

            if (isResetSoftFocusOffsetDic)
            {
                this.CoordSoftFocusOffsetDic.Clear();
            }
        }

        /// <summary>
        /// Also records mag as the current value, so the next CoordAFOfssetDicCopy treats mag as
        /// the lens it is leaving.
        /// </summary>
        public void CoordAFOffsetDicClear(double mag)
        {
            beforeLensMag = 0;
            currentLensMag = mag;

            this.CoordAFOffsetDic.Clear();
            this.CoordAFOffsetDicBeforeObjectiveLens.Clear();
            this.CoordSoftFocusOffsetDic.Clear();
        }

        /// <summary>
        /// Both start at 0, so a CoordAFOfssetDicCopy made before any mag is recorded discards the
        /// copied data (0 &lt; 5).
        /// </summary>
        double beforeLensMag = 0;
        double currentLensMag = 0;
        public void CoordAFOfssetDicCopy(double lensMag)
        {
            // Current entries overwrite before-lens entries in the same cell; before-lens entries
            // for other cells are kept.
            foreach (var item in CoordAFOffsetDic)
            {
                if (CoordAFOffsetDicBeforeObjectiveLens.ContainsKey(item.Key))
                {
                    CoordAFOffsetDicBeforeObjectiveLens[item.Key] = item.Value;
                }
                else
                {
                    CoordAFOffsetDicBeforeObjectiveLens.Add(item.Key, item.Value);
                }
            }
            this.CoordAFOffsetDic.Clear();
            this.CoordSoftFocusOffsetDic.Clear();

            // Example: CoordAFOffsetDicClear(10) then CoordAFOfssetDicCopy(40) gives a before
            // value of 10 and keeps the copied data. A later CoordAFOfssetDicCopy(4) keeps it too
            // (before value 40), but a following CoordAFOfssetDicCopy(60) sees 4 and empties the
            // before-lens dictionary.
            beforeLensMag = currentLensMag;
            currentLensMag = lensMag;
            if (beforeLensMag < 5)
            {
                this.CoordAFOffsetDicBeforeObjectiveLens.Clear();
            }
        }


        /// <summary>
        /// Static, so every StageModel shares one cell size; changing it moves the grid, and keys
        /// stored under the old size stop matching the same fields.
        /// </summary>
        private static decimal afSameposDiameter_um = 50;


        public static decimal AfSameposDiameter_um
        {
            get { return StageModel.afSameposDiameter_um; }
            set { StageModel.afSameposDiameter_um = value; }
        }



        /// <summary>
        /// The key comes from field, but the stored stage pulses come from CurrentField, so the
        /// position used by the nearest-neighbour searches is wherever the stage is at the time of
        /// the call. An existing entry for the cell is updated in place.
        /// </summary>
        public void SetAFOrigin(Field field, decimal afOrigin, int afGetResult, int tIndex, bool isReliable)
        {
            Coord<int> key = GetFieldCood_pulse(field);

            if (!this.CoordAFOffsetDic.ContainsKey(key))
            {
                this.CoordAFOffsetDic.Add(key, new AutoFocusData());
            }

            this.CoordAFOffsetDic[key].ObserveOrignAbs_mm = afOrigin;
            this.CoordAFOffsetDic[key].AfGetResult = afGetResult;
            this.CoordAFOffsetDic[key].T_Index = tIndex;
            this.CoordAFOffsetDic[key].StageX_Pulse = FieldStageWrap.GetStageX_pulse(this.CurrentField);
            this.CoordAFOffsetDic[key].StageY_Pulse = FieldStageWrap.GetStageY_pulse(this.CurrentField);
            this.CoordAFOffsetDic[key].IsReliable = isReliable;
        }

        /// <summary>
        /// Exact-cell lookup at any time index and any reliability; null means the cell has no
        /// entry.
        /// </summary>
        public decimal? GetAFOrigin(Field field)
        {
            Coord<int> key = GetFieldCood_pulse(field);

            if (this.CoordAFOffsetDic.ContainsKey(key))
            {
                return this.CoordAFOffsetDic[key].ObserveOrignAbs_mm;
            }
            return null;
        }

        /// <summary>
        /// True when the field's cell holds an entry, reliable or not.
        /// </summary>
        public bool ExistsAFOrigin_Now(Field field, int t_index)
        {
            Coord<int> key = GetFieldCood_pulse(field);
            return this.CoordAFOffsetDic.ContainsKey(key);
        }

        public void RemoveFieldsAfPosition(Field field)
        {
            Coord<int> key = GetFieldCood_pulse(field);

            if (this.CoordAFOffsetDic.ContainsKey(key))
            {
                this.CoordAFOffsetDic.Remove(key);
            }
        }

        /// <summary>
        /// Keeps only entries from the previous time point. Example: t_Index 5 keeps entries with
        /// T_Index 4 and removes all others, including any already stored for 5. At t_Index 1
        /// nothing is removed.
        /// </summary>
        public void RemoveFieldsAfPositionOldTime(int t_Index)
        {
            if (t_Index == 1) { return; }

            int oldIntex = t_Index - 1;
            var removelist = this.CoordAFOffsetDic.Where(item => item.Value.T_Index != oldIntex).Select(item => item.Key);

            // The keys are copied to a list first, because removing from a Dictionary while
            // enumerating it throws InvalidOperationException.
            foreach (var key in removelist.ToList())
            {
                this.CoordAFOffsetDic.Remove(key);
            }

        }

        /// <summary>
        /// Returns the cell's entry only if it was recorded at t_Index_Old and marked reliable;
        /// otherwise null.
        /// </summary>
        public AutoFocusData GetOldData(Field field, int t_Index_Old)
        {
            Coord<int> key = GetFieldCood_pulse(field);
            if (this.CoordAFOffsetDic.ContainsKey(key))
            {
                if (CoordAFOffsetDic[key].T_Index == t_Index_Old)
                {
                    if (CoordAFOffsetDic[key].IsReliable)
                    {
                        return CoordAFOffsetDic[key];
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// Returns the nearest reliable entry from t_Index_Now whose squared pulse distance is
        /// strictly below the squared MaxNearDistance_Pulse. Example: with a range of 100, an entry
        /// 60 and 80 pulses off is exactly 100 away (3600 + 6400 = 10000) and is excluded.
        /// </summary>
        public AutoFocusData GetNearFieldData(Field field, int t_Index_Now)
        {
            int RangePulse = MaxNearDistance_Pulse;
            int fieldX = FieldStageWrap.GetStageX_pulse(field);
            int fieldY = FieldStageWrap.GetStageY_pulse(field);

            // The orderby is stable, so entries at equal distance keep the dictionary's
            // enumeration order.
            var data = from item in from item in this.CoordAFOffsetDic
                       where item.Value.T_Index == t_Index_Now
                             && item.Value.IsReliable
                             && Math.Pow(item.Value.StageX_Pulse - fieldX, 2) + Math.Pow(item.Value.StageY_Pulse - fieldY, 2) < Math.Pow(RangePulse, 2)
                       orderby Math.Pow(item.Value.StageX_Pulse - fieldX, 2) + Math.Pow(item.Value.StageY_Pulse - fieldY, 2)
                       select item

                       select item.Value;

            if (data.ToList().Count == 0)
            {
                return null;
            }

            List<AutoFocusData> datalist = data.ToList();

            return datalist.First();
        }


        /// <summary>
        /// Nearest reliable entry around a field of the given well (not only the current one), at
        /// any time point.
        /// </summary>
        public AutoFocusData GetNearFieldData(Well well, Field field)
        {
            // The field's pulses with the current well's centre, moved to the given well's centre.
            var current = FieldStageWrap.WellCenterOffset_mm;
            // Example: a well centre 9 further in X with MicronParPulse 0.1 adds 9 * 1000 / 0.1 =
            // 90000 pulses, rounded to a whole pulse.
            int x = field.GetStageX_pulse() + (int)decimal.Round((well.CenterCoord.X - current.X) * 1000 / FieldStageWrap.MicronParPulse);
            int y = field.GetStageY_pulse() + (int)decimal.Round((well.CenterCoord.Y - current.Y) * 1000 / FieldStageWrap.MicronParPulse);
            // Passes no time index, so entries from any time point qualify.
            return GetNearFieldData(x, y);
        }

        /// <summary>
        /// Nearest reliable entry strictly inside MaxNearDistance_Pulse of the stage position, from
        /// the given time point or, with none, from any.
        /// </summary>
        public AutoFocusData GetNearFieldData(int stageXPulse, int stageYPulse, int? tIndex = null)
        {
            double range = Math.Pow(MaxNearDistance_Pulse, 2);
            // Squared distance, compared with the squared range so no square root is taken;
            // FirstOrDefault yields null when nothing qualifies.
            Func<AutoFocusData, double> distance = item => Math.Pow(item.StageX_Pulse - stageXPulse, 2) + Math.Pow(item.StageY_Pulse - stageYPulse, 2);
            return this.CoordAFOffsetDic.Values
                .Where(item => (tIndex == null || item.T_Index == tIndex) && item.IsReliable && distance(item) < range)
                .OrderBy(distance)
                .FirstOrDefault();
        }

        /// <summary>
        /// Same nearest search over the before-lens dictionary, with no time-index filter; null
        /// when no reliable entry lies strictly inside the range.
        /// </summary>
        public AutoFocusData GetNearFieldDataBeforeObjectiveLens(Field field)
        {
            int RangePulse = MaxNearDistance_Pulse;
            int fieldX = FieldStageWrap.GetStageX_pulse(field);
            int fieldY = FieldStageWrap.GetStageY_pulse(field);
            var data = from item in from item in this.CoordAFOffsetDicBeforeObjectiveLens
                       where item.Value.IsReliable && Math.Pow(item.Value.StageX_Pulse - fieldX, 2) + Math.Pow(item.Value.StageY_Pulse - fieldY, 2) < Math.Pow(RangePulse, 2)
                       orderby Math.Pow(item.Value.StageX_Pulse - fieldX, 2) + Math.Pow(item.Value.StageY_Pulse - fieldY, 2)
                       select item

                       select item.Value;

            if (data.ToList().Count == 0)
            {
                return null;
            }
            return data.ToList().First();
        }

        /// <summary>
        /// Snaps the field's stage pulses to the nearest multiple of the cell size, so fields
        /// within about half a cell share one key. A null field maps to a default Coord&lt;int&gt;,
        /// one key shared by every null field.
        /// </summary>
        public static Coord<int> GetFieldCood_pulse(Field currentField)
        {
            if (currentField == null)
            {
                return new Coord<int>();
            }

            // Example: with 50 and MicronParPulse 0.1, the cell is 500 pulses and range is 250. x
            // 1249 gives (1249 + 250) / 500 * 500 = 1000, while x 1250 gives 1500. A diameter
            // under one pulse makes the cell 0, and the division throws DivideByZeroException.
            int SameposDiameter_pulse = (int)(afSameposDiameter_um / ZPositionMotorWrap.MicronParPulse);
            int range = SameposDiameter_pulse / 2;

            int x = FieldStageWrap.GetStageX_pulse(currentField);
            int y = FieldStageWrap.GetStageY_pulse(currentField);
            return new Coord<int>
            {
                X = (x + range) / SameposDiameter_pulse * SameposDiameter_pulse,
                Y = (y + range) / SameposDiameter_pulse * SameposDiameter_pulse
            };
        }

        /// <summary>
        /// 現在のステージ位置のXパルス値
        /// </summary>
        private int currentX_Pulse = -1;
        /// <summary>
        /// Starts at -1 while OldX_Pulse starts at -2, so current and old never start equal; the Y
        /// pair does the same.
        /// </summary>
        public int CurrentX_Pulse
        {
            get
            {
                return currentX_Pulse;
            }
            set
            {
                this.currentX_Pulse = value;
            }
        }

        /// <summary>
        /// 現在のステージ位置Yパルス値
        /// </summary>
        private int currentY_Pulse = -1;
        public int CurrentY_Pulse
        {
            get
            {
                return currentY_Pulse;
            }
            set
            {
                this.currentY_Pulse = value;
            }
        }

        /// <summary>
        /// 旧ステージ位置Xパルス値
        /// </summary>
        private int oldX_Pulse = -2;
        public int OldX_Pulse
        {
            get
            {
                return oldX_Pulse;
            }
            set
            {
                this.oldX_Pulse = value;
            }
        }

        /// <summary>
        /// 旧ステージ位置Yパルス値
        /// </summary>
        private int oldY_Pulse = -2;
        public int OldY_Pulse
        {
            get
            {
                return oldY_Pulse;
            }
            set
            {
                this.oldY_Pulse = value;
            }
        }

        public AutoFocusRetryParameter AutoFocusRetry { get; set; }

        public MotorsSpecification MotorsSpecification { get; set; }

        public ObjectiveLens ObjectiveLens { get; set; }

        /// <summary>
        /// A per-lens neighbour difference, looked up by the ObjectiveLens product name, takes
        /// precedence; without one, BeforeTimeAutoFocusDifference is used. Either value is divided
        /// by ZPositionMotorWrap.MicronParPulse and truncated toward zero.
        /// </summary>
        public int BeforeAFDiff_Pulse
        {
            get
            {
                AutoFocusNeighborDifference difference_super = null;
                difference_super = this.AutoFocusRetry.GetNeighborDifference(this.ObjectiveLens.ProductInformation.Name);

                if (difference_super != null)
                {
                    return (int)(difference_super.Difference / ZPositionMotorWrap.MicronParPulse);
                }
                return (int)((decimal)this.AutoFocusRetry.BeforeTimeAutoFocusDifference / ZPositionMotorWrap.MicronParPulse);
            }
        }


        /// <summary>
        /// Same lookup as BeforeAFDiff_Pulse, so a per-lens value makes all three difference
        /// properties return the same number.
        /// </summary>
        public int MaxNearAFDiff_Pulse
        {
            get
            {
                AutoFocusNeighborDifference difference_super = null;
                difference_super = this.AutoFocusRetry.GetNeighborDifference(this.ObjectiveLens.ProductInformation.Name);

                if (difference_super != null)
                {
                    return (int)(difference_super.Difference / ZPositionMotorWrap.MicronParPulse);
                }
                return (int)((decimal)this.AutoFocusRetry.MaxAutoFocusNeighborDifference / ZPositionMotorWrap.MicronParPulse);
            }
        }

        /// <summary>
        /// Falls back to MinAutoFocusNeighborDifference when the lens has no per-lens difference.
        /// </summary>
        public int MinNearAFDiff_Pulse
        {
            get
            {
                AutoFocusNeighborDifference difference_super = null;
                difference_super = this.AutoFocusRetry.GetNeighborDifference(this.ObjectiveLens.ProductInformation.Name);

                if (difference_super != null)
                {
                    return (int)(difference_super.Difference / ZPositionMotorWrap.MicronParPulse);
                }

                return (int)((decimal)this.AutoFocusRetry.MinAutoFocusNeighborDifference / ZPositionMotorWrap.MicronParPulse);
            }
        }

        /// <summary>
        /// Chooses the allowed difference from the field's distance to the stored entry: a
        /// Euclidean pulse distance, truncated to int, above MinNearDistance_Pulse selects
        /// MaxNearAFDiff_Pulse, otherwise MinNearAFDiff_Pulse. Example: offsets 30 and 40 give 50;
        /// with MinNearDistance_Pulse 50 that is not greater, so the min difference applies.
        /// </summary>
        public int GetNearAFDiff_Pulse(Field currentField, AutoFocusData afData)
        {
            int x = FieldStageWrap.GetStageX_pulse(currentField);
            int y = FieldStageWrap.GetStageY_pulse(currentField);

            double XdoubleValue = Math.Pow(afData.StageX_Pulse - x, 2);
            double YdoubleValue = Math.Pow(afData.StageY_Pulse - y, 2);
            if ((int)Math.Sqrt(XdoubleValue + YdoubleValue) > this.MinNearDistance_Pulse)
            {
                return this.MaxNearAFDiff_Pulse;
            }

            return this.MinNearAFDiff_Pulse;
        }

        /// <summary>
        /// Scaled by 1000 before division by the Z motor's MicronParPulse, then truncated; the
        /// GetNearFieldData overloads use it as the strict search radius.
        /// </summary>
        public int MaxNearDistance_Pulse
        {
            get
            {
                return (int)(this.AutoFocusRetry.MaxNeighborDistance * 1000 / ZPositionMotorWrap.MicronParPulse);
            }
        }

        public int MinNearDistance_Pulse
        {
            get
            {
                return (int)(this.AutoFocusRetry.MinNeighborDistance * 1000 / ZPositionMotorWrap.MicronParPulse);
            }
        }

        /// <summary>
        /// Divided without the 1000 scale used by the neighbour distances.
        /// </summary>
        public int RetryDistance_Pulse
        {
            get
            {
                return (int)((decimal)this.AutoFocusRetry.RetryDistance / ZPositionMotorWrap.MicronParPulse);
            }
        }
    }
}
