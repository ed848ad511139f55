/*
 * Lays out a panel's children as a grid of equally sized tiles that fills the available area.
 * UniformWrapPanel measures its first child to get the natural tile size. It passes that size, the
 * child count and the available area to TileCordinator, which returns column and row counts plus a
 * scaled tile size in a SizingInf. Measure stores that result in fields, and arrange reads them to
 * place the children, so arranging depends on an earlier measure that produced a tile size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Welbetor.LS.ICM.WpfControlLib {
    public class TileCordinator
    {
        public Int32 N { get; set; }
        public Double WindowWidth { get; set; }
        public Double WindowHeight { get; set; }
        public Double OriginalChildWidth { get; set; }
        public Double OriginalChildHeight { get; set; }

        /// <summary>
        /// Picks the grid whose overall shape is closest to the window's shape, then scales the
        /// tiles to fit. For example, an 800x600 window with 100x50 children and N=6 chooses 2
        /// columns by 3 rows, whose aspect of 150/200 exactly matches 600/800, and gives 400x200
        /// tiles.
        /// </summary>
        public SizingInf Calculate() {
            if(OriginalChildWidth <= 0) {
                throw new ArgumentOutOfRangeException("OriginalChildWidth", "Must be lager than 0.");
            }
            if(OriginalChildHeight <= 0) {
                throw new ArgumentOutOfRangeException("OriginalChildHeight", "Must be lager than 0.");
            }
            if (N <= 0) {
                throw new ArgumentOutOfRangeException("N", "Must be lager than 0.");
            }
            Double originalAtan, curAtan, minDiff;
            PrimPair[] factors;
            PrimPair bestFit;
            SizingInf retVal;
            Double colRate, rowRate;
            
            // Shapes are compared as angles, so tall and wide mismatches are measured on one
            // bounded scale. The strict less-than below keeps the first candidate on a tie.
            originalAtan = Math.Atan(WindowHeight / WindowWidth);
            factors = GetFactor(N);
            bestFit = new PrimPair();
            minDiff = Double.MaxValue;
            foreach (PrimPair p in factors) {
                curAtan = Math.Atan((Double)p.r * OriginalChildHeight / (p.c * OriginalChildWidth));
                var diff = Math.Abs(originalAtan - curAtan);
                if (diff < minDiff) {
                    minDiff = diff;
                    bestFit = p;
                }
            }

            retVal = new SizingInf();
            retVal.ColCount = bestFit.c;
            retVal.RowCount = bestFit.r;
            

            // Each rate is how many times the natural tile exceeds its grid cell in one direction.
            // Dividing by the larger rate keeps the aspect ratio and makes the tile fit both ways;
            // a rate below 1 enlarges the tile.
            colRate = OriginalChildWidth / (WindowWidth / retVal.ColCount);
            rowRate = OriginalChildHeight / (WindowHeight / retVal.RowCount);
            var greater = colRate > rowRate ? colRate : rowRate;
            retVal.SizedChildWidth = OriginalChildWidth / greater;
            retVal.SizedChildHeight = OriginalChildHeight / greater;

            return retVal;
        }

        #region internal
        /// <summary>
        /// Yields one candidate per distinct row count r = ceil(n/i) for i columns, keeping the one
        /// with the fewest empty cells. For n=5, i=4 gives r=2 with 3 spares, so it is replaced by
        /// i=3 with 1 spare. The candidates are (c,r) = (1,5), (2,3), (3,2) and (5,1).
        /// </summary>
        internal PrimPair[] GetFactor(Int32 n) {
            Dictionary<Int32, PrimPair> factor = new Dictionary<Int32, PrimPair>();
            for (Int32 i = 1; i <= n; i++) {
                Int32 r = (Int32)Math.Ceiling((Double)n / (Double)i);
                Int32 s = i * r - n;
                PrimPair p = new PrimPair(i, r, s);
                if (factor.ContainsKey(r)) {
                    if (p.s < factor[r].s) {
                        factor[r] = p;
                    }
                } else {
                    factor[r] = p;
                }
            }
            PrimPair[] retVal = new PrimPair[factor.Count];
            Int32 j = 0;
            foreach(var kvp in factor) {
                retVal[j] = kvp.Value;
                j++;
            }
            return retVal;
        }
        /// <summary>
        /// c is the column count, r the row count, and s the number of unused cells in a c by r
        /// grid.
        /// </summary>
        internal struct PrimPair
        {
            public int c, r, s;
            public PrimPair(Int32 c, Int32 r, Int32 s) {
                this.c = c;
                this.r = r;
                this.s = s;
            }
        }
        #endregion
    }
    public struct SizingInf
    {
        public double SizedChildWidth { get; set; }
        public double SizedChildHeight { get; set; }
        public int RowCount { get; set; }
        public int ColCount { get; set; }
    }

    public class UniformWrapPanel : Panel
    {
        protected TileCordinator tileCordinator = new TileCordinator();
        /// <summary>
        /// Written by MeasureOverride and read by ArrangeOverride.
        /// </summary>
        protected SizingInf childrenSizingInfo;
        /// <summary>
        /// Stays Empty until a measure computes a tile size, which makes ArrangeOverride skip
        /// placement.
        /// </summary>
        protected Size childrenSize = Size.Empty;
        protected override Size MeasureOverride(Size availableSize)
        {
            if (InternalChildren.Count < 1) {
                return availableSize;
            }
            tileCordinator.N = InternalChildren.Count;

            // An unbounded side is given a fixed size, so the tile calculation always gets a
            // finite window.
            availableSize.Width = Double.IsInfinity(availableSize.Width) ? 1600 : availableSize.Width;
            availableSize.Height = Double.IsInfinity(availableSize.Height) ? 1200 : availableSize.Height;
            tileCordinator.WindowWidth = availableSize.Width;
            tileCordinator.WindowHeight = availableSize.Height;

            UIElement firstChild = InternalChildren[0];
            firstChild.Measure(availableSize);
            // Without a positive natural size, Calculate would throw. The children are measured at
            // the full size and no tile size is computed.
            if(firstChild.DesiredSize.Width <= 0 || firstChild.DesiredSize.Height <= 0) {
                foreach (UIElement child in InternalChildren) {
                    child.Measure(availableSize);
                }
                return availableSize;
            }

            tileCordinator.OriginalChildWidth = firstChild.DesiredSize.Width;
            tileCordinator.OriginalChildHeight = firstChild.DesiredSize.Height;
            childrenSizingInfo = tileCordinator.Calculate();
            childrenSize = new Size(childrenSizingInfo.SizedChildWidth, childrenSizingInfo.SizedChildHeight);
            foreach (UIElement child in InternalChildren) {
                child.Measure(childrenSize);
            }
            return availableSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // The tile size from the last measure is reused here, not recomputed from finalSize.
            if (InternalChildren == null || InternalChildren.Count < 1 || childrenSize.IsEmpty) return finalSize;
            double x = 0;
            double y = 0;
            int currentRow = 0;
            int currentColumn = 0;
            foreach (UIElement child in InternalChildren) {
                // Children fill each row left to right. A new row starts after ColCount children,
                // so only the last row can be partly filled.
                if(currentColumn >= childrenSizingInfo.ColCount) {
                    currentRow++;
                    currentColumn = 0;
                }
                x = currentColumn * childrenSizingInfo.SizedChildWidth;
                y = currentRow * childrenSizingInfo.SizedChildHeight;
                currentColumn++;
                child.Arrange(new Rect(new Point(x, y), childrenSize));
            }

            return finalSize;
        }
    }
}
