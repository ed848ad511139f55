/*
 * Declares a MessageDialogLevel in Views; inside this namespace it takes precedence over the
 * imported ViewModels enum.
 */
using System.Windows;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    public enum MessageDialogLevel
    {
        Information,
        Question,
        Worning,
        Error,
        FileCopy,
        FolderDeleting,
    }
}
