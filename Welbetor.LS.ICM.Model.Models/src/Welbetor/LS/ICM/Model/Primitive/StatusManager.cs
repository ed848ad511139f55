/*
 * Tracks one current value and raises notifications for each state and for the whole manager when
 * it changes. StatusManager keeps the current value and the one before it. It creates one
 * StatusObject per state on demand and stores them in a dictionary guarded by a lock. When Status
 * is set, the old and new states are looked up there, so their objects raise their events before
 * the manager's own event.
 */
using System;
using System.Collections.Generic;

namespace Welbetor.LS.ICM.Model.Primitive
{
    /// <summary>
    /// 状態を一つ持ち、値が変わったときに SatusChanged で通知する。
    /// </summary>
    public class StatusManager<T>
    {
        private T status;

        private T previous;

        /// <summary>状態ごとの入退出通知</summary>
        private readonly Dictionary<T, StatusObject<T>> statusObjects = new Dictionary<T, StatusObject<T>>();

        /// <summary>状態が変わったときに、前の値と新しい値を通知する</summary>
        public event EventHandler<SatusChangedEventArg<T>> SatusChanged = (sender, e) => { };

        /// <summary>
        /// 現在の状態。同じ値を設定したときは通知しない。
        /// 前の状態の Exit、新しい状態の Entry、SatusChanged の順に通知する。
        /// </summary>
        public T Status
        {
            get { return status; }
            set
            {
                // The static Equals handles null on both sides, so setting the same value again
                // returns without touching previous or raising anything.
                if (Equals(status, value))
                {
                    return;
                }
                var old = status;
                previous = old;
                status = value;
                StatusObject<T> oldObject, newObject;
                // The lock covers only the lookups, so no handler runs while the dictionary is
                // locked.
                lock (statusObjects)
                {
                    statusObjects.TryGetValue(old, out oldObject);
                    statusObjects.TryGetValue(value, out newObject);
                }
                // A state that was never passed to GetStatusObject has no entry and is skipped
                // here.
                oldObject?.OnExit(this);
                newObject?.OnEntry(this);
                SatusChanged(this, new SatusChangedEventArg<T>(old, value));
            }
        }

        /// <summary>
        /// 指定した状態に入ったとき、出たときを通知するオブジェクトを取得する(同じ状態には同じオブジェクトを返す)
        /// </summary>
        /// <summary>
        /// 最後に変わる前の状態に戻す(変わったことが無ければ既定値)。
        /// </summary>
        public void ReturnToHistory()
        {
            // Each change stores the value it leaves, so two calls in a row swap back: after A→B,
            // previous is A; the first call sets A and stores B, and the second call returns to B.
            Status = previous;
        }

        public StatusObject<T> GetStatusObject(T target)
        {
            lock (statusObjects)
            {
                StatusObject<T> statusObject;
                // The object is created on first request, so handlers can be attached before the
                // state is ever entered, and later calls with an equal key get the same object.
                if (!statusObjects.TryGetValue(target, out statusObject))
                {
                    statusObject = new StatusObject<T>(target);
                    statusObjects.Add(target, statusObject);
                }
                return statusObject;
            }
        }
    }

    /// <summary>
    /// StatusManager の一つの状態。その状態に入ったとき Entry、出たとき Exit を通知する。
    /// </summary>
    public class StatusObject<T>
    {
        public StatusObject(T status)
        {
            Status = status;
        }

        /// <summary>この状態</summary>
        public T Status { get; }

        /// <summary>この状態に入ったとき(sender は StatusManager)</summary>
        public event EventHandler Entry = (sender, e) => { };

        /// <summary>この状態から出たとき(sender は StatusManager)</summary>
        public event EventHandler Exit = (sender, e) => { };

        internal void OnEntry(object sender)
        {
            Entry(sender, EventArgs.Empty);
        }

        internal void OnExit(object sender)
        {
            Exit(sender, EventArgs.Empty);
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

        /// <summary> OldValue の別名 </summary>
        public T PreviousValue => OldValue;
    }
}
