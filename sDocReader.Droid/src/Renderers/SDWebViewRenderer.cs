/*
 * Android renderer for the SDWebView control. When an element is attached, it enables local file
 * access and zoom on the native WebView, then opens the bundled viewer page with the element's Uri
 * as its file query parameter. Later changes to Uri load the new value directly.
 */
using System;
using System.Net;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using sDocReader.Controls;
using Xamarin.Forms.Platform.Android;
using WebView = Android.Webkit.WebView;

[assembly: Xamarin.Forms.ExportRenderer(typeof(SDWebView), typeof(sDocReader.Droid.Renderers.SDWebViewRenderer))]

namespace sDocReader.Droid.Renderers
{
	public class SDWebViewRenderer : WebViewRenderer
	{
		private SDWebView webView;

		public SDWebViewRenderer(Context context) : base(context)
		{
		}

		protected override void OnElementChanged(Xamarin.Forms.Platform.Android.ElementChangedEventArgs<Xamarin.Forms.WebView> e)
		{
			base.OnElementChanged(e);

			if (e.NewElement != null)
			{
				// Cached for OnElementPropertyChanged. The cast yields null if the element is some
				// other kind of WebView.
				webView = this.Element as SDWebView;

				this.Control.Settings.AllowUniversalAccessFromFileURLs = false;
				this.Control.Settings.AllowFileAccess = true;
				this.Control.Settings.AllowFileAccessFromFileURLs = true;
				this.Control.Settings.DisplayZoomControls = true;
				this.Control.Settings.BuiltInZoomControls = true;

				// The Uri is URL-encoded so characters such as & or ? stay inside the file
				// parameter instead of splitting the viewer's query string.
				this.Control.LoadUrl($"file:///android_asset/pdfjs/web/viewer.html?file={WebUtility.UrlEncode(webView.Uri)}");

			}
		}

		protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			base.OnElementPropertyChanged(sender, e);

			if (e.PropertyName == "Uri")
			{
				// Nothing loads until an element has been cached and its Uri is set.
				if (webView?.Uri != null)
				{
					this.Control.LoadUrl(webView.Uri);
				}

			}
		}
	}
}
