/*
 * Declares two delegate types: one takes a selected item as an object, the other takes a boolean
 * result.
 */
namespace Welbetor.LS.ICM.AdministrationTool
{
    public delegate void ChangeSelectedItemHandler(object selectedItem);
    public delegate void CloseWindowHandler(bool result);
}
