using System;

namespace Welbetor.LS.ICM.Model.ViewModels
{
    /// <summary>
    /// ViewModelで、UIスレッドから呼び出されるメソッドに付ける
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Delegate)]
    public class MustBeCallFromUIThread : Attribute
    {
    }
}
