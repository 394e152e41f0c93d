/*
 * Holds the form values for a new user: a name, two relay switches and a master-finger flag. Each
 * property raises PropertyChanged with its own name on every set, even when the value is
 * unchanged.
 */
namespace BioIntercom.ViewModels
{
    public class AddUserViewModel : BaseViewModel
    {

        private string _name;
        private bool relay1;
        private bool relay2;
        private bool masterfinger;

        public string Name {
            get => _name;
            set {
                _name = value;
                OnPropertyChanged("Name");
            }
        }

        public bool Relay1 {
            get => relay1;
            set {
                relay1 = value;
                OnPropertyChanged("Relay1");
            }
        }

        public bool Relay2 {
            get => relay2;
            set {
                relay2 = value;
                OnPropertyChanged("Relay2");
            }
        }

        public bool Masterfinger {
            get => masterfinger;
            set {
                masterfinger = value;
                OnPropertyChanged("Masterfinger");
            }
        }

    }
}
