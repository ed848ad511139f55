using System;
using System.Windows.Media;
using GalaSoft.MvvmLight;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// The colour picker of a channel's display: a colour picked is handed to ColorChanged.
    /// </summary>
    public class ColorPickerViewModel : ViewModelBase
    {
        private Color selectedColor;

        public Action<Color> ColorChanged { get; set; }

        public Color SelectedColor
        {
            get { return this.selectedColor; }
            set
            {
                this.selectedColor = value;
                this.RaisePropertyChanged(nameof(SelectedColor));
                this.ColorChanged?.Invoke(value);
            }
        }
    }
}
