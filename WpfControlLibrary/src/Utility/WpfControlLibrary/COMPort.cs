/*
 * Represents one serial port as a bindable item whose Name and Caption raise change notifications.
 * Equality and hashing use only Name, so two instances for the same port compare equal even when
 * their captions differ.
 */
using System;
using GalaSoft.MvvmLight;
using System.IO.Ports;
using System.Management;

namespace Welbetor.LS.ICM.Utility.WpfControlLibrary
{
    public class COMPort : ViewModelBase, IEquatable<COMPort>
    {
        private string name;
        private string caption;

        public string Name
        {
            get => name;
            set
            {
                name = value;
                RaisePropertyChanged(nameof(Name));
            }
        }
        public string Caption
        {
            get => caption;
            set
            {
                caption = value;
                RaisePropertyChanged(nameof(Caption));
            }
        }

        public override int GetHashCode()
        {
            // Hashes only the name to stay consistent with Equals.
            return name.GetHashCode();
        }
        public override bool Equals(object obj)
        {
            return obj is COMPort && Equals((COMPort)obj);
        }
        public bool Equals(COMPort other)
        {
            return name == other.name;
        }
    }
}
