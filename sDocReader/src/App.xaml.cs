/*
 * Starts the Prism application by registering icon fonts, seeding secure storage and choosing the
 * first page. Init clears secure storage on the first run and writes default "PrivateKey", "PIN"
 * and "UID" entries whenever no "PrivateKey" value exists. If a saved temporary document and a
 * remembered file name are both present, Init opens MainPage with them. Otherwise, a stored
 * "password_init" value sends the user to RegisterPage, and its absence sends them to LoginPage.
 */
using Prism;
using Prism.Ioc;
using Prism.Navigation;
using sDocReader.ViewModels;
using sDocReader.Views;
using Xamarin.Forms;
using Prism.DryIoc;
using System.Net.Http.Headers;
using System;
using Xamarin.Essentials;
using Plugin.Iconize;
using Plugin.Iconize.Fonts;
using System.IO;
using Core.Services;

namespace sDocReader
{
    public partial class App : PrismApplication
    {
        /// <summary>
        /// Passes a null initializer, so no platform-specific registrations are added.
        /// </summary>
        public App() : this(null) { }

        public App(IPlatformInitializer initializer) : base(initializer) { 
            // The regular, brands and solid FontAwesome modules are registered before any page can
            // render icons.
            Iconize.With(new FontAwesomeRegularModule())
                .With(new FontAwesomeBrandsModule())
                .With(new FontAwesomeSolidModule());
        }
        
        /// <summary>
        /// The method is async void because the override returns void, so no caller awaits Init or
        /// observes its exceptions.
        /// </summary>
        protected override async void OnInitialized()
        {
            // XAML resources are loaded before navigation creates any page.
            InitializeComponent();
            await Init();
        }

        public async System.Threading.Tasks.Task Init()
        {
            if (Core.Helpers.Settings.IsFirstRun == true)
            {
                // The flag is cleared before the wipe so later launches skip it.
                Core.Helpers.Settings.IsFirstRun = false;
                Xamarin.Essentials.SecureStorage.RemoveAll();
            }

            // A missing or empty key counts as absent, and all three entries are then written
            // together.
            if(string.IsNullOrEmpty(await Xamarin.Essentials.SecureStorage.GetAsync("PrivateKey")))
            {
                await Xamarin.Essentials.SecureStorage.SetAsync("PrivateKey", "<Keys><Item ID=\"1\" Mail=\"5AB1B248857A1B1E2F103CC0D80156A9E07CC68F\" Recover=\"user@mail.example\" Key=\"PRIVATE_KEY_PLACEHOLDER\" File=\"5AB1B248857A1B1E2F103CC0D80156A9E07CC68F\" public=\"False\" EMail=\"xIourG9Uj6seOvhVNJl7eLvcU4Q041qDz6fz4MCO0/Q=\" X500=\"fZlRpPJ0iZVTSh2XzUm64JUADug2zDDvdKzSxNwXO4Y=\" UID=\"5099a1d0-694b-4009-91ce-881487c01be3\" Active=\"0\" /></Keys>");
                await Xamarin.Essentials.SecureStorage.SetAsync("PIN", "user@mail.example");
                await Xamarin.Essentials.SecureStorage.SetAsync("UID", "5099a1d0-694b-4009-91ce-881487c01be3");
            }

            // For loading the last Document
            IFileService fileService = DependencyService.Get<IFileService>();
            var path = fileService.GetLocalFilePath("tempSdoc.xml", Environment.SpecialFolder.MyDocuments);
            // Both the file and the remembered name are required, and either one alone falls
            // through to the register or login choice.
            if(System.IO.File.Exists(path) && !string.IsNullOrEmpty(Core.Helpers.Settings.FileNameOpened))
            {
                await NavigationService.NavigateAsync(new Uri($"sdoc:///NavigationPage/MainPage", UriKind.Absolute), new NavigationParameters() {{ "FilePath", path},
                                                                                                                                                  {"FileName", Core.Helpers.Settings.FileNameOpened } });
                // Clearing the name keeps the next start from reopening this document, and the
                // return skips the register or login choice.
                Core.Helpers.Settings.FileNameOpened = string.Empty;
                return;
            }


            if (!string.IsNullOrEmpty(await Xamarin.Essentials.SecureStorage.GetAsync("password_init")))
            {
                await NavigationService.NavigateAsync("NavigationPage/RegisterPage");
            }
            else
            {
                await NavigationService.NavigateAsync("NavigationPage/LoginPage");
            }
        }

        /// <summary>
        /// Init can navigate only to pages registered here with their view models.
        /// </summary>
        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            containerRegistry.RegisterForNavigation<NavigationPage>();
            containerRegistry.RegisterForNavigation<MainPage, MainPageViewModel>();
            containerRegistry.RegisterForNavigation<LoginPage,LoginPageViewModel>();
            containerRegistry.RegisterForNavigation<RegisterPage,RegisterPageViewModel>();
            containerRegistry.RegisterForNavigation<PdfViewerPage, PdfViewerPageViewModel>();
        }
    }
}
