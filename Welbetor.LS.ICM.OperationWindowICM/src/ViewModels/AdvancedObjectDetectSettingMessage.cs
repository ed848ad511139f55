/*
 * Carries an action kind, a close callback, a starting data index and a flag as an MVVM Light
 * message between the advanced object detect setting view and its parent window.
 */
using System;
using GalaSoft.MvvmLight.Messaging;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// Used to send message between AdvancedObjectDetectSettingView and parent window(ObjectDetectingSettingView)
    /// </summary>
    public class AdvancedObjectDetectSettingMessage : MessageBase
    {
        public EAction Action { get; set; }

        public Action<bool?> OnCloseCallback { get; set; }

        public int StartSelectedDataIndex { get; set; }

        public bool ToFixTheReferenceError { get; set; }

        /// <summary>
        /// WindowOpen and DataUpdate are the only two requests a message can carry.
        /// </summary>
        public enum EAction
        {
            WindowOpen,
            DataUpdate,
        }
    }
}
