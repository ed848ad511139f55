/*
 * A bindable flag with a caption and a kind (default R) that raises property-change notifications
 * when set. Two flags count as equal when their kinds match, whatever their captions.
 */
using System;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace Welbetor.LS.ICM.Model.Models
{
    [Serializable()]
    public class MesurementFlag : ViewModelBase, IEquatable<MesurementFlag>
    {
        private string caption;
        private EFlagKind kind = EFlagKind.R;

        public MesurementFlag()
        {
        }

        public string Caption
        {
            get { return this.caption; }
            set
            {
                this.caption = value;
                this.RaisePropertyChanged("Caption");
            }
        }

        public EFlagKind Kind
        {
            get { return this.kind; }
            set
            {
                this.kind = value;
                this.RaisePropertyChanged("Kind");
            }
        }

        public bool Equals(MesurementFlag other)
        {
            // Only Kind is compared, so flags with different captions but the same kind are
            // treated as equal.
            return this.Kind == other.Kind;
        }
    }
}
