/*
 * View models for a checklist. Each CheckItem is one row with a label, an enabled flag and a
 * tri-state check value. CheckListViewModel holds the rows, a prompt text and a command that sets
 * every row at once. Rows are added through AddItem, and each property change on a row is
 * announced so bound controls refresh.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    public class CheckItem : ViewModelBase
    {
        /// <summary>
        /// Rows start out enabled.
        /// </summary>
        private bool isEnable = true;
        public bool IsEnable
        {
            get
            {
                return isEnable;
            }
            set
            {
                isEnable = value;
                RaisePropertyChanged("IsEnable");
            }
        }

        /// <summary>
        /// Nullable so that a row can show an indeterminate state, although rows created by AddItem
        /// never start as null.
        /// </summary>
        private bool? checked_;
        public bool? Checked
        {
            get { return checked_; }
            set
            {
                checked_ = value;
                RaisePropertyChanged("Checked");
            }
        }

        private string item;
        public string Item
        {
            get { return item; }
            set
            {
                item = value;
                RaisePropertyChanged("Item");
            }
        }
    }
    public class CheckListViewModel : ViewModelBase
    {
        private string ationText;
        public string AtionText
        {
            get { return ationText; }
            set
            {
                ationText = value;
                RaisePropertyChanged("AtionText");
            }
        }

        private ObservableCollection<CheckItem> selectableItems = new ObservableCollection<CheckItem>();
        public ObservableCollection<CheckItem> SelectableItems
        {
            get { return selectableItems; }
            set { selectableItems = value; }
        }

        public void AddItem(string itemName, bool checkedValue)
        {
            SelectableItems.Add(new CheckItem()
            {
                Item = itemName,
                Checked = checkedValue,
            });
        }

        /// <summary>
        /// Shorthand for AddItem(itemName, true), so the row starts checked.
        /// </summary>
        public void AddItem(string itemName)
        {
            SelectableItems.Add(new CheckItem()
            {
                Item = itemName,
                Checked = true
            });
        }

        private RelayCommand<bool> checkAll;
        public ICommand CheckAll
        {
            get
            {
                // Created on first read and reused afterwards, so every binding shares one command
                // instance.
                if (checkAll == null)
                    checkAll = new RelayCommand<bool>(CheckAll_Exec);
                return checkAll;
            }
        }

        /// <summary>
        /// The bound parameter must convert to bool. True ticks every row and false clears every
        /// row, including rows whose IsEnable is false.
        /// </summary>
        private void CheckAll_Exec(bool param)
        {
            var p = param;
            foreach (CheckItem item in this.SelectableItems)
                item.Checked = p;
        }
    }
}
