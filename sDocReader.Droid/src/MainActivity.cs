/*
 * Launches the app on Android: the activity sets itself up, initializes Xamarin.Forms, and then
 * loads the shared App with an initializer that adds no platform types.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Prism;
using Prism.Ioc;
using Xamarin.Forms.Platform.Android;

namespace sDocReader.Droid
{
	[Activity(Label = "sDocReader", Theme = "@style/MainTheme", ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
	public class MainActivity : FormsAppCompatActivity
	{
		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			// Forms must be initialized before the App and its pages are created.
			Xamarin.Forms.Forms.Init(this, savedInstanceState);
			LoadApplication(new App(new AndroidInitializer()));
		}
	}

	public class AndroidInitializer : IPlatformInitializer
	{
		public void RegisterTypes(IContainerRegistry containerRegistry)
		{
		}
	}
}
