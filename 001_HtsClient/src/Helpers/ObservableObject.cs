/*
 * Base for bindable types. It raises PropertyChanged, and SetProperty skips both the write and the
 * event when EqualityComparer<T>.Default finds the new value equal to the old one.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace HtsClient.Helpers
{
    /// <summary>뷰모델/모델 공통 기반: 속성 변경 알림</summary>
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name; an empty string tells bindings
        /// that all properties changed.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>값이 바뀌었을 때만 설정하고 알린다. 바뀌면 true.</summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
