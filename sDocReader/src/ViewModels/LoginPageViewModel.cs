/*
 * Checks the PIN typed on the login page and picks the next page. If a key file loads with that
 * PIN and the UID kept in secure storage, the main page opens. Otherwise, a PIN equal to the one
 * kept in secure storage leads to registration, and the PIN is first saved as password_init. Any
 * other PIN gets an alert.
 */
using System;
using Acr.UserDialogs;
using Core.Services;
using Core.Utils;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Navigation;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace sDocReader.ViewModels
{
    public class LoginPageViewModel : BindableBase
    {
        private readonly INavigationService _navigationService;
        private string _pin;

        public LoginPageViewModel(INavigationService navigationService)
        {
            _navigationService = navigationService;
            LoginCommand = new DelegateCommand(Login);
        }

        public string PIN
        {
            get => _pin;
            set => SetProperty(ref _pin, value);
        }

        public DelegateCommand LoginCommand { get; }

        private async void Login()
        {
            if (string.IsNullOrEmpty(PIN))
            {
                await UserDialogs.Instance.AlertAsync("Please enter your PIN.", "Login");
                return;
            }

            // The key file is written when the user registers; before that no key of the user's own loads.
            bool loaded;
            // Any exception from LoadKey counts as a failed load, so control falls through to the
            // stored-PIN check instead of leaving this async void method.
            try
            {
                loaded = new DocKey().LoadKey(DependencyService.Get<IFileService>().GetLocalFilePath("key.pkf"), PIN, await SecureStorage.GetAsync("UID"));
            }
            catch (Exception)
            {
                loaded = false;
            }

            if (loaded)
            {
                await _navigationService.NavigateAsync("/NavigationPage/MainPage");
            }
            else if (PIN == await SecureStorage.GetAsync("PIN"))
            {
                await SecureStorage.SetAsync("password_init", PIN);
                await _navigationService.NavigateAsync("/NavigationPage/RegisterPage");
            }
            else
            {
                await UserDialogs.Instance.AlertAsync("The PIN is wrong.", "Login");
            }
        }
    }
}
