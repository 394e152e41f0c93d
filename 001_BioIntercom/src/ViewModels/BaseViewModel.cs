/*
 * Base class for the view models. OnPropertyChanged raises PropertyChanged, and when a property
 * setter calls it without an argument it uses that property's name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BioIntercom.ViewModels
{
    public class BaseViewModel : INotifyPropertyChanged
    {
        protected BaseViewModel()
        {
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
