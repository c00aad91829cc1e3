/*
 * Page code-behind that only builds its XAML-defined content, compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace sDocReader.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PdfViewerPage : ContentPage
	{
		public PdfViewerPage ()
		{
			InitializeComponent ();
		}
	}
}
