/*
 * Registers the user. From an e-mail address and PIN it makes a new key, sends it with
 * sDocRestApi.SetPublicKey and writes it to key.pkf. It then keeps the file's text, the PIN and
 * the key's UID in secure storage and returns to the login page. The stored PIN and UID are the
 * values the login and main pages later load the key with.
 */
using System.IO;
using Acr.UserDialogs;
using Core.Services;
using Core.Utils;
using Core.Utils.RestApi;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Navigation;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace sDocReader.ViewModels
{
    public class RegisterPageViewModel : BindableBase
    {
        private readonly INavigationService _navigationService;
        private string _email;
        private string _pin;

        public RegisterPageViewModel(INavigationService navigationService)
        {
            _navigationService = navigationService;
            RegisterCommand = new DelegateCommand(Register);
        }

        public string Email
        {
            get => _email;
            set => SetProperty(ref _email, value);
        }

        public string PIN
        {
            get => _pin;
            set => SetProperty(ref _pin, value);
        }

        public DelegateCommand RegisterCommand { get; }

        private async void Register()
        {
            if (string.IsNullOrEmpty(Email) || string.IsNullOrEmpty(PIN))
            {
                await UserDialogs.Instance.AlertAsync("Please enter your e-mail address and a PIN.", "Register");
                return;
            }

            var key = new DocKey();
            key.createKeyHenry(Email, PIN);
            await sDocRestApi.SetPublicKey(key);

            var path = DependencyService.Get<IFileService>().GetLocalFilePath("key.pkf");
            // AddKey writes the key file at path, and the next line reads that file back as text.
            key.AddKey(path, Email, PIN, key.Key);
            await SecureStorage.SetAsync("PrivateKey", File.ReadAllText(path));
            await SecureStorage.SetAsync("PIN", PIN);
            await SecureStorage.SetAsync("UID", key.UID);
            // This drops the PIN that the login page saved as password_init before it sent the
            // user here.
            SecureStorage.Remove("password_init");

            await _navigationService.NavigateAsync("/NavigationPage/LoginPage");
        }
    }
}
