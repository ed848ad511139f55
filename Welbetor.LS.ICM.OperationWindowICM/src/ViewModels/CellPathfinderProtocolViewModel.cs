/*
 * Wraps one CellPathfinderProtocolInfo for the protocol selector list and exposes its path data,
 * folder info, name and resolved full path, each of which is null while no source is set. The
 * Source setter raises every derived property, because none of them has a field of its own.
 */
using System.Runtime.CompilerServices;
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Models.ModelData.Data;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.Models.ModelData.Primitive;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class CellPathfinderProtocolViewModel : ViewModelBase
    {
        private CellPathfinderProtocolInfo source;

        public CellPathfinderProtocolInfo Source
        {
            get
            {
                return this.source;
            }

            set
            {
                this.source = value;
                this.RaisePropertyChanged("Source");
                this.RaisePropertyChanged(nameof(PathData));
                this.RaisePropertyChanged(nameof(FolderInfo));
                this.RaisePropertyChanged("Name");
                this.RaisePropertyChanged("FullPath");
            }
        }

        public PathData PathData
        {
            get
            {
                if (this.source == null)
                {
                    return null;
                }

                return this.source.ProtocolPath;
            }

            set
            {
                // Writes through to the source without raising a change notification, and does
                // nothing without a source.
                if (this.source != null)
                {
                    this.source.ProtocolPath = value;
                }
            }
        }

        /// <summary>
        /// Gets フォルダー情報
        /// </summary>
        public string FolderInfo
        {
            get
            {
                if (this.source == null)
                {
                    return null;
                }

                return this.source.FolderInfo;
            }

            set
            {
                // Like PathData, writes through to the source with no notification.
                if (this.source != null)
                {
                    this.source.FolderInfo = value;
                }
            }
        }

        public string Name
        {
            get
            {
                if (this.source == null)
                {
                    return null;
                }

                // Assumes the source always has a ProtocolPath; a null one would throw here.
                return this.source.ProtocolPath.Name;
            }
        }

        /// <summary>
        /// Gets フルパスを取得する。
        /// </summary>
        public string FullPath
        {
            get
            {
                if (this.source == null)
                {
                    return null;
                }

                // The selector matches list items by this value and CompareSource compares it.
                return CellPathfinderSetting.GetPath(source.ProtocolPath);
            }
        }

        /// <summary>
        /// item1 と item2 の値が等しいか、判定します。
        /// item1 と item2 の値が等しいと判定する条件は以下の通り。
        /// ・Itemがどちらもnull
        /// ・FullPathが等しく、かつGetHashCodeの値が等しい
        /// </summary>
        /// <param name="item1">比較対象</param>
        /// <param name="item2">比較対象</param>
        /// <returns>true 等しい</returns>
        public static bool CompareSource(CellPathfinderProtocolViewModel item1, CellPathfinderProtocolViewModel item2)
        {
            // The null checks come first so FullPath is never read on a null item; the selector
            // uses the result to decide whether the selection changed.
            if (item1 == null && item2 == null)
                return true;

            if (item1 == null || item2 == null)
                return false;

            if (item1.FullPath != item2.FullPath)
                return false;

            if (item1.GetHashCode() != item2.GetHashCode())
                return false;

            return true;
        }
    }
}
