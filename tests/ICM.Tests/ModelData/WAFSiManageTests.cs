using System;
using System.Collections.Generic;
using System.Linq;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Xunit;

namespace ICM.Tests.ModelData
{
    public class WAFSiManageTests
    {
        /// <summary>Fields of a cols x rows grid in raster order, 100 um apart, bottom offsets 1, 2, 3, ...</summary>
        private static Area Grid(int cols, int rows, decimal? bottomAbs = null)
        {
            var area = new Area { BottomAbs_um = bottomAbs };
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    area.Fields.Add(new Field { X = c * 100, Y = r * 100, BottomOffset = new ZPosition { Value_um = area.Fields.Count + 1 } });
                }
            }
            return area;
        }

        /// <summary>The list as ActionListMaker builds it: one entry a field, indexes from 1.</summary>
        private static List<WAFSi> Entries(params Tuple<int, int, Area>[] areas)
        {
            return areas.SelectMany(a => a.Item3.Fields.Select((f, i) => new WAFSi
            {
                WellIndex = a.Item1,
                AreaIndex = a.Item2,
                Area = a.Item3,
                Field = f,
                EachFieldIndex = i + 1,
            })).ToList();
        }

        private static ImagingProtocol Protocol(decimal bottom)
        {
            return new ImagingProtocol { ZSetting = new ZSetting { BottomAbs_um = bottom } };
        }

        [Fact]
        public void Counts_FollowTheCursorAndTheCursorWrapsAround()
        {
            var list = Entries(Tuple.Create(1, 1, Grid(3, 3)), Tuple.Create(1, 2, Grid(2, 2)), Tuple.Create(2, 1, Grid(1, 1)));
            var manage = new WAFSiManage(list, Protocol(0M));

            Assert.Equal(2, manage.GetIndexWellCount());
            Assert.Equal(2, manage.GetIndexAreaCountForRec());
            Assert.Equal(9, manage.GetIndexFieldCount());

            for (int i = 0; i < 9; i++)
            {
                manage.IncrementIndex();
            }
            Assert.Same(list[9], manage.GetCurrentFieldWAFSi());
            Assert.Equal(4, manage.GetIndexFieldCount());

            for (int i = 0; i < 4; i++)
            {
                manage.IncrementIndex();
            }
            Assert.Same(list[13], manage.GetCurrentFieldWAFSi());
            Assert.Equal(1, manage.GetIndexAreaCountForRec());

            manage.IncrementIndex();
            Assert.Same(list[0], manage.GetCurrentFieldWAFSi());
        }

        [Fact]
        public void CenterField_IsTheMeanOfTheMiddleFieldsAndLeavesTheListAlone()
        {
            var list = Entries(Tuple.Create(1, 1, Grid(4, 4)), Tuple.Create(1, 2, Grid(3, 3)));
            var manage = new WAFSiManage(list, Protocol(0M));

            WAFSi center = manage.GetCenterFieldWAFSi();
            Assert.Equal(150M, center.Field.X);
            Assert.Equal(150M, center.Field.Y);
            Assert.Equal((6M + 7M + 10M + 11M) / 4M, center.Field.BottomOffset.Value_um);
            Assert.Equal(100M, list[5].Field.X);
            Assert.Equal(100M, list[5].Field.Y);
            Assert.Equal(6M, list[5].Field.BottomOffset.Value_um);

            for (int i = 0; i < 16; i++)
            {
                manage.IncrementIndex();
            }
            WAFSi middle = manage.GetCenterFieldWAFSi();
            Assert.Equal(100M, middle.Field.X);
            Assert.Equal(100M, middle.Field.Y);
        }

        [Fact]
        public void CenterField_ThrowsWhenNoEntryStandsAtTheCenter()
        {
            var list = Entries(Tuple.Create(1, 1, Grid(3, 3)));
            list.RemoveAt(4);
            var manage = new WAFSiManage(list, Protocol(0M));

            Assert.Throws<InvalidOperationException>(() => manage.GetCenterFieldWAFSi());
        }
    }
}
