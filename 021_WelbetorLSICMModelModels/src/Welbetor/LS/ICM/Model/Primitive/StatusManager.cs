using System;

namespace Welbetor.LS.ICM.Model.Primitive
{
    /// <summary>
    /// 状態を一つ持ち、値が変わったときに SatusChanged で通知する。
    /// </summary>
    public class StatusManager<T>
    {
        private T status;

        /// <summary>状態が変わったときに、前の値と新しい値を通知する</summary>
        public event EventHandler<SatusChangedEventArg<T>> SatusChanged = (sender, e) => { };

        /// <summary>
        /// 現在の状態。同じ値を設定したときは通知しない。
        /// </summary>
        public T Status
        {
            get { return status; }
            set
            {
                if (Equals(status, value))
                {
                    return;
                }
                var old = status;
                status = value;
                SatusChanged(this, new SatusChangedEventArg<T>(old, value));
            }
        }
    }

    /// <summary>
    /// StatusManager の状態変化の通知内容
    /// </summary>
    public class SatusChangedEventArg<T> : EventArgs
    {
        public SatusChangedEventArg(T oldValue, T newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        /// <summary>変化する前の状態</summary>
        public T OldValue { get; }

        /// <summary>変化した後の状態</summary>
        public T NewValue { get; }
    }
}
