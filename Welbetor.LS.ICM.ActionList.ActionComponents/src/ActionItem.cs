namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
    /// <summary>
    /// A single action. Derived items do their work in Exec(index) or Exec() and end with
    /// base.Exec(), which lets the sequence go on.
    /// </summary>
    public class ActionItem : ActionComponent
    {
    }
}
