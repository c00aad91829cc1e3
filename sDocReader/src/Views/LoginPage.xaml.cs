/*
 * Code-behind of the login page; it only loads the page's XAML.
 */
using Xamarin.Forms;

namespace sDocReader.Views
{
	public partial class LoginPage : ContentPage
	{
		public LoginPage()
		{
			InitializeComponent();
		}
	}
}
