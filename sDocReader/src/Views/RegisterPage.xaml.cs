/*
 * Code-behind of the register page; it only loads the page's XAML.
 */
using Xamarin.Forms;

namespace sDocReader.Views
{
	public partial class RegisterPage : ContentPage
	{
		public RegisterPage()
		{
			InitializeComponent();
		}
	}
}
