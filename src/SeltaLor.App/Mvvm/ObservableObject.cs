using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SeltaLor.App.Mvvm
{
    /// <summary>Base of the view models: raises <see cref="PropertyChanged"/> for bound properties.</summary>
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>Stores the value and notifies; returns false (no notification) when it is unchanged.</summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(name);
            return true;
        }
    }
}
