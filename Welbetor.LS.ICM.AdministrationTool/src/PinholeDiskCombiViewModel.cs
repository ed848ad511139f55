/*
 * Describes one combination of pinhole disks that a machine can carry, stored as a list of disks
 * and shown by a joined display name. Static factories build the ordered choices for each machine
 * type. The nested comparer treats two disks as the same when their name and position both match.
 */
using System.Collections.Generic;
using System.Linq;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.AdministrationTool
{
    /// <summary>
    /// 搭載できるピンホールディスクの組み合わせ1つ
    /// </summary>
    public class PinholeDiskCombiViewModel : List<PinholeDisk>
    {
        /// <summary>
        /// 表示名(ディスク名を並べたもの、ディスクが無ければ Nothing)
        /// </summary>
        public string Name
        {
            // Disk names joined in list order, e.g. disks 25um and 50um give "25um / 50um"; an
            // empty combination shows "Nothing".
            get { return this.Count == 0 ? "Nothing" : string.Join(" / ", this.Select(disk => disk.Name)); }
        }

        /// <summary>
        /// Because the parameter is params, a call with no arguments builds the empty combination.
        /// </summary>
        public PinholeDiskCombiViewModel(params PinholeDisk[] disks) : base(disks)
        {
        }

        /// <summary>
        /// ディスク名と位置が同じなら同じディスクとみなす
        /// </summary>
        public class PinholeDiskComparer : IEqualityComparer<PinholeDisk>
        {
            public bool Equals(PinholeDisk x, PinholeDisk y)
            {
                return x.Name == y.Name && x.PositionNumber == y.PositionNumber;
            }

            public int GetHashCode(PinholeDisk obj)
            {
                // A null name hashes as the empty string. Disks that Equals treats as equal have
                // the same name and position, so they always get the same hash.
                return (obj.Name ?? string.Empty).GetHashCode() ^ obj.PositionNumber;
            }
        }

        private static PinholeDisk Disk(string name, int position)
        {
            return new PinholeDisk { Name = name, PositionNumber = position };
        }

        /// <summary>
        /// ICM の選択肢。今の構成に含まれる最初の組み合わせが選ばれるので、大きい組み合わせから並べる。
        /// </summary>
        public static List<PinholeDiskCombiViewModel> MakePinholeDiskSelectionICM()
        {
            return new List<PinholeDiskCombiViewModel>
            {
                new PinholeDiskCombiViewModel(Disk("50um", 1)),
                new PinholeDiskCombiViewModel(),
            };
        }

        /// <summary>
        /// CV1000 の選択肢(2 枚のときはピンホールディスク切り替えユニット付き)
        /// </summary>
        public static List<PinholeDiskCombiViewModel> MakePinholeDiskSelectionCV1000()
        {
            // The 50um disk sits at position 2 in the two-disk choice but at position 1 in the
            // single-disk choice, so the comparer treats these as different disks.
            return new List<PinholeDiskCombiViewModel>
            {
                new PinholeDiskCombiViewModel(Disk("25um", 1), Disk("50um", 2)),
                new PinholeDiskCombiViewModel(Disk("50um", 1)),
                new PinholeDiskCombiViewModel(),
            };
        }
    }
}
