using Acr.UserDialogs;
using Plugin.Iconize;
using Xamarin.Forms;

namespace sDocReader.Views
{
	// Learn more about making custom code visible in the Xamarin.Forms previewer
	// by visiting https://aka.ms/xamarinforms-previewer
	public partial class MainPage : ContentPage
	{
		/// <summary>
		/// Returned from OnBackButtonPressed; while false the system back action still runs, so a
		/// subscriber must set it true to stay on this page.
		/// </summary>
		public static bool BackButton = false;
		public MainPage()
        {
            InitializeComponent();
        }
		protected override bool OnBackButtonPressed()
		{
			// Sent before BackButton is read, so a subscriber can change it first.
			MessagingCenter.Send<object>(this, "BackButton");
			return BackButton;
		}
	}
}
