// Stand-in for Xamarin.Forms' Android platform (Xamarin.Forms.Platform.Android), which needs the
// real device: Forms.Init gives Device its platform services and registers the Dependency and
// ExportRenderer attributes; LoadApplication shows the app on the Launcher's screen; a renderer is
// made for each element that has one registered, as the page shows it.
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using AndroidDevice;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target)
        {
        }
    }

    public static class Forms
    {
        public static void Init(Context activity, Bundle bundle)
        {
            Device.PlatformServices = new AndroidPlatformServices();
            Device.Info = new AndroidDeviceInfo();
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
            MessagingCenter.Subscribe<Page, AlertArguments>(activity, Page.AlertSignalName, (page, alert) => Launcher.Dialogs.Add(alert));
            MessagingCenter.Subscribe<Page, PromptArguments>(activity, Page.PromptSignalName, (page, prompt) => Launcher.Dialogs.Add(prompt));
        }

        private class SystemResourcesProvider : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }

        private class AndroidDeviceInfo : DeviceInfo
        {
            public override Size PixelScreenSize => new Size(1080, 1920);
            public override Size ScaledScreenSize => new Size(360, 640);
            public override double ScalingFactor => 3;
        }

        private class AndroidTicker : Ticker
        {
            /// <summary>
            /// Enable and disable do nothing, so the ticker never ticks and animations don't
            /// advance, unlike Xamarin.Forms on Android.
            /// </summary>
            protected override void EnableTimer()
            {
            }

            protected override void DisableTimer()
            {
            }
        }

        private class AndroidPlatformServices : IPlatformServices
        {
            public bool IsInvokeRequired => Launcher.IsInvokeRequired;
            /// <summary>
            /// Always Light, while Xamarin.Forms on Android reports the system's theme.
            /// </summary>
            public OSAppTheme RequestedTheme => OSAppTheme.Light;
            public string RuntimePlatform => Device.Android;
            public void BeginInvokeOnMainThread(Action action) => Launcher.Post(action);
            public Ticker CreateTicker() => new AndroidTicker();
            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
            public string GetHash(string input) => GetMD5Hash(input);
            public string GetMD5Hash(string input) => BitConverter.ToString(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(input))).Replace("-", "");
            public Color GetNamedColor(string name) => Color.Default;
            /// <summary>
            /// Every named size is 14 and every native size is 100 by 20 here, where Xamarin.Forms
            /// on Android measures them.
            /// </summary>
            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => 14;
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 20));
            /// <summary>
            /// Throws here, while Xamarin.Forms on Android downloads the stream.
            /// </summary>
            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();
            public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
            public void OpenUriAction(Uri uri) => Launcher.StartActivity(new Intent(Intent.ActionView) { Data = Android.Net.Uri.Parse(uri.ToString()) });
            public void QuitApplication() => Launcher.Quit();

            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
                Timer timer = null;
                timer = new Timer(_ => Launcher.Post(() =>
                {
                    if (!callback())
                        timer.Dispose();
                }), null, interval, interval);
            }
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public interface IVisualElementRenderer
    {
        void SetElement(VisualElement element);
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }

        public TElement NewElement { get; }
    }

    public class FormsAppCompatActivity : Activity
    {
        public void LoadApplication(Application application) => Launcher.LoadApplication(this, application);

        /// <summary>Back goes to the app's pages first; when they don't take it, the activity finishes.</summary>
        public override void OnBackPressed()
        {
            if (Application.Current?.MainPage?.SendBackButtonPressed() != true)
                base.OnBackPressed();
        }
    }

    public class WebViewRenderer : global::Android.Widget.FrameLayout, IVisualElementRenderer
    {
        public WebViewRenderer(Context context) : base(context)
        {
        }

        public WebView Element { get; private set; }

        public global::Android.Webkit.WebView Control { get; private set; }

        public void SetElement(VisualElement element)
        {
            var old = Element;
            if (old != null)
                old.PropertyChanged -= OnElementPropertyChanged;
            Element = (WebView)element;
            Element.PropertyChanged += OnElementPropertyChanged;
            OnElementChanged(new ElementChangedEventArgs<WebView>(old, Element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<WebView> e)
        {
            if (Control == null)
                Control = new global::Android.Webkit.WebView(Context);
        }

        /// <summary>
        /// Does nothing, while Xamarin.Forms' WebViewRenderer reloads the page when the element's
        /// source changes.
        /// </summary>
        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }
    }
}
