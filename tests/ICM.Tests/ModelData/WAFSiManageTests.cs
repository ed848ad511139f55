using System.Collections.Generic;
using System.Reflection;
using Welbetor.LS.ICM.ActionList.ActionListMaker;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Xunit;

namespace ICM.Tests.ModelData
{
    /// <summary>
    /// The field walk of a recording: the list of wells, areas and fields that ActionListMaker
    /// builds from the imaging protocol (MakeActionWAFSiListForRec, which its recording sequences
    /// hand to WAFSiManage with the protocol), and the manager's cursor over it.
    /// </summary>
    public class WAFSiManageTests
    {
        /// <summary>Fields of a cols x rows grid in raster order, 100 um apart.</summary>
        private static Area Grid(int cols, int rows, decimal? bottomAbs = null)
        {
            var area = new Area { BottomAbs_um = bottomAbs };
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    area.Fields.Add(new Field { X = c * 100, Y = r * 100 });
                }
            }
            return area;
        }

        /// <summary>A plate row of wells 1, 2, ..., each with the areas given, bottom at 0.</summary>
        private static ImagingProtocol Protocol(params Area[][] wells)
        {
            var protocol = new ImagingProtocol { ZSetting = new ZSetting { BottomAbs_um = 0M } };
            for (int w = 0; w < wells.Length; w++)
            {
                var well = new Well { Number = w + 1, Row = 1, Column = w + 1 };
                well.Areas.AddRange(wells[w]);
                protocol.Wells.Add(well);
            }
            return protocol;
        }

        private static WAFSiManage Manage(ImagingProtocol protocol, out List<WAFSi> list)
        {
            list = (List<WAFSi>)typeof(ActionListMaker).GetMethod("MakeActionWAFSiListForRec", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { protocol });
            return new WAFSiManage(list, protocol);
        }

        [Fact]
        public void Counts_FollowTheCursorAndTheCursorWrapsAround()
        {
            var manage = Manage(Protocol(new[] { Grid(3, 3), Grid(2, 2) }, new[] { Grid(1, 1) }), out List<WAFSi> list);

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
            var manage = Manage(Protocol(new[] { Grid(4, 4), Grid(3, 3) }), out List<WAFSi> list);
            // Bottom offsets 1, 2, 3, ... as the image AF sets them field by field during a recording.
            for (int i = 0; i < 16; i++)
            {
                list[i].Field.BottomOffset = new ZPosition { Value_um = i + 1 };
            }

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
    }
}
