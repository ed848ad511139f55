/*
 * Presents one objective lens to the operation window and derives its geometry. Each instance
 * reads the static MSRevolverModel to tell whether its lens is the one the revolver holds now, and
 * Update_IsDeviceCurrent makes bindings re-read that answer. The two radius methods turn the lens
 * shape points into height-ranged linear pieces (linearFunc). They then look up either the lens
 * radius at a height or the extra room needed beyond it to keep a clearance. The other properties
 * read Source directly, most without a null check, so Source must be set before they are used.
 */
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using System;
using System.Collections.Generic;
using System.Linq;
using Welbetor.LS.ICM.Devices.DeviceManager;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class ObjectiveLensViewModel : ViewModelBase
    {
        /// <summary>
        /// Shared by all instances and read by IsDeviceCurrentObjectivelens without a null check,
        /// so it must be set before that property is read.
        /// </summary>
        public static MSRevolverModel MSRevolverModel { get; set; }
        public ObjectiveLens Source { get; set; }
        /// <summary>
        /// True only when the revolver's current lens matches Source in both revolver position and
        /// magnification; false when the revolver reports no current lens.
        /// </summary>
        public bool IsDeviceCurrentObjectivelens
        {
            get
            {
                if(MSRevolverModel.CurrentObjectiveLens != null)
                {
                    var pos1 = MSRevolverModel.CurrentObjectiveLens.RevolverPosition;
                    var pos2 = Source.RevolverPosition;
                    if(pos1 == pos2 &&
                       MSRevolverModel.CurrentObjectiveLens.Magnification == Source.Magnification)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// 対物レンズの先端から高さheightFromLensBottom_mmのときの、半径を返す。数値の引数はmmで表す。
        /// </summary>
        /// <param name="heightFromLensBottom_mm"></param>
        /// <returns></returns>
        public decimal GetRadiusToCertainHeight(decimal heightFromLensBottom_mm)
        {
            // Index 0 must exist. The first piece is a constant radius, half the first diameter,
            // from the tip (height 0) up to the first point's height.
            var linears = new List<linearFunc>();
            linears.Add(new linearFunc()
            {
                a = 0,
                b = ObjectiveLensShapeInfos[0].Diameter / 2.0m,
                x1 = 0,
                x2 = ObjectiveLensShapeInfos[0].Height,
            });
            // Each neighbouring pair of points gives a line through both; pairs with equal heights
            // are skipped, which avoids a zero divisor. Example: points (height 2, diameter 10)
            // and (6, 18) give a = (18 - 10) / 2 / 4 = 1 and b = 9 - 6 * 1 = 3, so height 4 gives
            // radius 7.
            for (int i = 0; i < ObjectiveLensShapeInfos.Count - 1; i++)
            {
                var current = ObjectiveLensShapeInfos[i];
                var next = ObjectiveLensShapeInfos[i + 1];
                if (current.Height != next.Height)
                {
                    decimal a = (next.Diameter - current.Diameter) / 2.0m / (next.Height - current.Height);
                    decimal b = (next.Diameter / 2.0m - next.Height * a);
                    linears.Add(new linearFunc()
                    {
                        a = a,
                        b = b,
                        x1 = current.Height,
                        x2 = next.Height,
                    });
                }
            }
            decimal radius = 0;
            // The first piece whose range holds the height wins, so at a shared boundary the lower
            // piece is used. A piece whose start is above its end never matches, and a height
            // outside every piece leaves the radius at 0.
            foreach (var func in linears)
            {
                if (func.x1 <= heightFromLensBottom_mm && func.x2 >= heightFromLensBottom_mm)
                {
                    radius = func.a * heightFromLensBottom_mm + func.b;
                    break;
                }
            }
            return radius;
        }

        /// <summary>
        /// 対物レンズの先端から高さheightFromLensBottom_mmの周辺で、マージンclearanceを確保するのに必要な対物レンズの周りの空間を計算して距離を返す
        /// 数値の引数はmmで表す。
        /// </summary>
        public decimal GetRadiusNearCertainHeight(decimal heightFromLensBottom_mm, decimal clearance)
        {
            // Same piece building and lookup as GetRadiusToCertainHeight; radius ends up as the
            // lens radius at the given height.
            var linears = new List<linearFunc>();
            var radiuss = new List<decimal>();
            linears.Add(new linearFunc()
            {
                a = 0,
                b = ObjectiveLensShapeInfos[0].Diameter / 2.0m,
                x1 = 0,
                x2 = ObjectiveLensShapeInfos[0].Height,
            });
            for (int i = 0; i < ObjectiveLensShapeInfos.Count - 1; i++)
            {
                var current = ObjectiveLensShapeInfos[i];
                var next = ObjectiveLensShapeInfos[i + 1];
                if (current.Height != next.Height)
                {
                    decimal a = (next.Diameter - current.Diameter) / 2.0m / (next.Height - current.Height);
                    decimal b = (next.Diameter / 2.0m - next.Height * a);
                    linears.Add(new linearFunc()
                    {
                        a = a,
                        b = b,
                        x1 = current.Height,
                        x2 = next.Height,
                    });
                }
            }
            decimal radius = 0;
            foreach (var func in linears)
            {
                if (func.x1 <= heightFromLensBottom_mm && func.x2 >= heightFromLensBottom_mm)
                {
                    radius = func.a * heightFromLensBottom_mm + func.b;
                    break;
                }
            }
            // Every piece is tested, even one whose range lacks the height: its line is extended
            // to that height, and a candidate counts only if its nearest point on the line falls
            // inside the piece.
            foreach (var func in linears)

            {
                //ここで　x = heightFromLensBottom_mmのときのyの値を求める。
                decimal x1 = heightFromLensBottom_mm;
                // For each segment, points are taken at a perpendicular distance of clearance from
                // its line. Moving clearance along the normal changes the line's y by
                // clearance*sqrt(a²+1). For a = 1 and a clearance of 0.5 mm that is 0.5*1.414 ≈
                // 0.707 mm.
                decimal y1 = func.a * x1 + func.b;
                //clearanceのｙ方向の長さ
                decimal clearance_y = clearance * (decimal)Math.Sqrt((double)(func.a * func.a + 1));

                decimal y_plusClearanceDiretion = y1 - clearance_y;
                // Foot of the perpendicular from the point (height, candidate y) to the line y =
                // a*x + b, used to check which piece the clearance point belongs to.
                decimal x_plusClearanceDiretion = (x1 + func.a * (y_plusClearanceDiretion - func.b)) / (func.a * func.a + 1);
                // Only candidates above the lens radius count, and what is stored is the excess
                // over that radius, not an absolute radius.
                if (x_plusClearanceDiretion >= func.x1 &&
                    x_plusClearanceDiretion <= func.x2 &&
                    y_plusClearanceDiretion > radius)
                {
                    radiuss.Add(y_plusClearanceDiretion - radius);
                }
                // Example with the pieces above, height 2 and clearance 0.5: radius is 5. The
                // second piece gives y1 = 5 and candidate 5.707, whose foot is (2 + 2.707) / 2 ≈
                // 2.354, inside 2..6, so 0.707 is kept; the first piece keeps 0.5.
                y_plusClearanceDiretion = y1 + clearance_y;
                 x_plusClearanceDiretion = (x1 + func.a * (y_plusClearanceDiretion - func.b)) / (func.a * func.a + 1);
                if (x_plusClearanceDiretion >= func.x1&&
                    x_plusClearanceDiretion <= func.x2&&
                    y_plusClearanceDiretion > radius)
                    
                {
                    
                    radiuss.Add(y_plusClearanceDiretion - radius);
                }

            }
            // With nothing kept no extra room is needed; otherwise the largest excess is returned,
            // 0.707 in the example.
            if (radiuss.Count == 0)
            {
                return 0;
            }
            return radiuss.Max();
        }

        #region　対物レンズの各属性
        /// <summary>
        /// For a PH lens, the magnification then "xPH"; otherwise the magnification, "x" or "x(L)"
        /// for a long-working-distance lens, then the immersion enum name. The "#" format gives an
        /// empty string for a magnification of 0.
        /// </summary>
        public string ObjectiveLensToViewStr
        {
            get
            {
                if (Source == null)
                {
                    return "";
                }
                string loadString = "";
                if (Purpose == PurposeType.PH)
                {
                    loadString = Magnification.ToString("#") + "xPH";
                }
                else
                {
                    string add = IsLongWorkingDistance ? "x(L)" : "x";
                    loadString = Magnification.ToString("#") + add + Immersion;
                }
                return loadString;
            }
        }
        /// <summary>
        /// IsDeviceCurrentObjectivelens has no setter, so this must be called after the revolver's
        /// current lens changes for bindings to re-read it.
        /// </summary>
        public void Update_IsDeviceCurrent()
        {
            this.RaisePropertyChanged("IsDeviceCurrentObjectivelens");
        }
        public int RevolverPositionNumber
        {
            get
            {
                return (int)Source.RevolverPosition;
            }
        }
        public decimal Magnification
        {
            get
            {
                return Source.Magnification;
            }
        }

        public ImmersionType Immersion
        {
            get
            {
                return Source.Immersion;
            }
        }
        /// <summary>
        /// A water immersion lens, which the instrument's water supply serves: water is supplied
        /// before it is used and stopped when it is taken off.
        /// </summary>
        public bool IsCorrectWIL
        {
            get { return Source != null && Source.Immersion == ImmersionType.Water; }
        }
        public decimal NA
        {
            get
            {
                return Source.NA;
            }
        }
        public decimal WorkingDistance_mm
        {
            get
            {
                return Source.WorkingDistance;
            }
        }
        public bool IsLongWorkingDistance
        {
            get
            {
                return Source.IsLongLens;
            }
        }
        public PurposeType Purpose
        {
            get
            {
                return Source.Purpose;
            }
        }
        public string ProductName
        {
            get
            {
                return Source.ProductInformation.Name;
            }
        }

        public decimal CoverGlassThickness_mm
        {
            get
            {
                return Source.TargetCoverGlassThickness;
            }
        }
        public string Maker
        {
            get
            {
                return Source.ProductInformation.Manufacturer;
            }

        }

        public decimal LensHeight_mm
        {
            get
            {
                return Source.LensHeight;
            }
        }

        public decimal FocalLength_mm
        {
            get
            {
                return Source.FocalLength;
            }
        }
        public decimal FN
        {
            get
            {
                return Source.FN;
            }
        }

        /// <summary>
        /// Shape points read in list order by both radius methods; they are compared, never sorted.
        /// </summary>
        public List<ObjectiveLensShapeInfo> ObjectiveLensShapeInfos
        {
            get
            {
                return Source.ObjectiveLensShapeInfoList;
            }
        }
        public bool IsCorrectionCollarMounted
        {
            get
            {
                return Source.IsCorrectionCollarMounted;
            }
        }

        /// <summary>
        /// -1 stands for a lens with no correction-collar position list.
        /// </summary>
        public int CorrectionCollarMotorChannelNumber
        {
            get
            {
                if (Source.CorrectionCollarPositionList == null)
                {
                    return -1;
                }
                return Source.CorrectionCollarPositionList.MotorChannelNumber;
            }
        }

        public CorrectionCollarPositionList CorrectionCollarPositions
        {
            get
            {
                return Source.CorrectionCollarPositionList;
            }
        }

        /// <summary>
        /// Immersion name followed by the decimal's default text, which keeps its scale, so 20 and
        /// 20.0 give different names.
        /// </summary>
        public string LensResourceName
        {
            get
            {
                return Immersion.ToString() + Magnification.ToString() + "x";
            }
        }

        /// <summary>
        /// Writes through to Source and raises only its own change.
        /// </summary>
        public decimal AFObserveOrignAbs_mm
        {
            get { return Source.AFObserveOrignAbs_mm; }
            set
            {
                Source.AFObserveOrignAbs_mm = value;
                this.RaisePropertyChanged("AFObserveOrignAbs_mm");
            }
        }

        public decimal ObserveOrignAbs_mm
        {
            get { return Source.ObserveOrignAbs_mm; }
            set
            {
                Source.ObserveOrignAbs_mm = value;
                this.RaisePropertyChanged("ObserveOrignAbs_mm");
            }
        }

        #endregion
    }

    /// <summary>
    /// A line y = a*x + b valid for x from x1 to x2 inclusive; here x is height from the lens tip
    /// and y the radius, both in mm.
    /// </summary>
    public class linearFunc
    {
        public decimal a { get; set; }
        public decimal b { get; set; }
        public decimal x1 { get; set; }
        public decimal x2 { get; set; }

        /// <summary>
        /// Two-decimal text for inspecting pieces.
        /// </summary>
        public override string ToString()
        {
            return string.Format("a={0:0.##}, b={1:0.##}, x1={2:0.##}, x2={3:0.##}", a, b, x1, x2);
        }


    }


}
