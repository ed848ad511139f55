/*
 * View model that holds a header, name and description for an input dialog and checks the name
 * each time it changes. Setting Name raises PropertyChanged and then runs ValidateNameFunc, whose
 * result sets IsError and ErrorMessage; CanCommit is the inverse of IsError. Callers can replace
 * PreviewOKFunc to veto OK and ValidateNameFunc to change the name rules.
 */
using GalaSoft.MvvmLight;
using System;
using System.Windows;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    public class NameAndDescriptionViewModel : ViewModelBase
    {
		/// <summary>
		/// The default accepts every view model, so OK always closes unless a caller replaces it.
		/// </summary>
		public Func<NameAndDescriptionViewModel, bool> PreviewOKFunc = obj => true;
		public Func<Tuple<bool,string>> ValidateNameFunc;
		public NameAndDescriptionViewModel()
        {
			ValidateNameFunc = DefaulValidateName;
        }
		/// <summary>
		/// Read from Application.Current when the view model is created; the dialog replaces it
		/// with itself.
		/// </summary>
		private Window owner = Application.Current.MainWindow;
		internal Window Owner
        {
			get { return owner; }
			set { owner = value; }
        }
		private string header;
		public string Header
		{
			get { return header; }
			set { header = value;  RaisePropertyChanged(nameof(Header)); }
		}
		private string name;
		public string Name
		{
			get { return name; }
			set
			{
				name = value;
				RaisePropertyChanged(nameof(Name));
				// Validation runs after the change is announced, so error state updates on every
				// edit.
				ValidateName();
			}
		}
		private string description;
        public string Description
        {
            get { return description; }
            set { description = value; RaisePropertyChanged(nameof(Description)); }
        }
		public bool CanCommit
		{
			get { return !isError; }
		}
		private bool isError;
		public bool IsError
		{
			get { return isError; }
			set
			{
				isError = value;
                RaisePropertyChanged(nameof(IsError));
				// CanCommit is derived from isError, so it must be announced alongside it.
				RaisePropertyChanged(nameof(CanCommit));
			}
		}
		private string errorMessage = "";
		public string ErrorMessage
		{
			get { return errorMessage; }
			set { errorMessage = value; RaisePropertyChanged(nameof(ErrorMessage)); }
		}

		private void ValidateName()
        {
			var ret = ValidateNameFunc.Invoke();

			IsError = !ret.Item1;
			ErrorMessage = ret.Item2;

        }
		private Tuple<bool, string> DefaulValidateName()
        {
            // A 51-character name fails here; "abc" with no invalid characters returns true with a
            // null message, which clears ErrorMessage.
            if (name.Length > 50)
            {
				return new Tuple<bool, string>(false, "Name is too long. Max length is 50.");
            }
            if (!FileUtil.CheckInvalidCharInFileName(name))
            {
                return new Tuple<bool, string>(false, FileUtil.Error_InvalidChar_Message);
            }
			return new Tuple<bool,string>(true, null);
        }
    }
}
