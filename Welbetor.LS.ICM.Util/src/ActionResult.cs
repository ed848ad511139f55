namespace Welbetor.LS.ICM.Util
{
    /// <summary>
    /// Hands the result of an action run on another thread (such as a dialog shown through
    /// UIThreadUtil.ExecInSTAThread) back to the caller: the action makes an ActionResult of its
    /// value, and the caller reads Result once the action has finished. There is one Result for each
    /// type T, the last one made.
    /// </summary>
    public class ActionResult<T>
    {
        public ActionResult(T result)
        {
            Result = result;
        }

        public static T Result { get; private set; }
    }
}
