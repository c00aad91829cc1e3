using Xamarin.Forms;

namespace sDocReader.Controls
{
    /// <summary>
    /// A WebView whose Uri names the PDF to show; SDWebViewRenderer loads it in the pdf.js viewer.
    /// </summary>
    public class SDWebView : WebView
    {
        public static readonly BindableProperty UriProperty =
            BindableProperty.Create(nameof(Uri), typeof(string), typeof(SDWebView));

        public string Uri
        {
            get => (string)GetValue(UriProperty);
            set => SetValue(UriProperty, value);
        }
    }
}
