// Stand-in for the Android device: the Mono.Android, Java and support-library members that the
// Android head (sDocReader.Droid) calls, working on this machine's files. Activities start
// through the Launcher, which plays the device's part; the app's manifest, resources and assets
// are read from the app's output folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using AndroidDevice;

namespace Android.OS
{
    /// <summary>
    /// Stores nothing, unlike Android's Bundle, which holds saved key-value state.
    /// </summary>
    public class Bundle
    {
    }
}

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        public static void UpdateIdValues()
        {
        }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Orientation = 128,
        ScreenSize = 1024
    }
}

namespace Android.Graphics
{
    public struct Color
    {
    }
}

namespace Android.Content.Res
{
    public class AssetManager
    {
        /// <summary>The names in a folder of the app's assets.</summary>
        public string[] List(string path)
        {
            var folder = Path.Combine(Launcher.AppDir, "Assets", path);
            return Directory.Exists(folder) ? Directory.GetFileSystemEntries(folder).Select(Path.GetFileName).ToArray() : new string[0];
        }
    }
}

namespace Android.Views
{
    public class View
    {
        public View(Context context)
        {
            Context = context;
        }

        public Context Context { get; }
    }
}

namespace Android.Widget
{
    public class FrameLayout : Android.Views.View
    {
        public FrameLayout(Context context) : base(context)
        {
        }
    }
}

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public bool NoHistory { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataMimeType { get; set; }
    }

    public class Activity : Context
    {
        public Intent Intent { get; set; }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnResume()
        {
        }

        public virtual void OnBackPressed() => Finish();

        public void Finish() => Launcher.Finish(this);

        internal void Start()
        {
            // Calls only OnCreate and OnResume, while Android's lifecycle runs onStart between
            // them.
            OnCreate(null);
            OnResume();
        }
    }

    public class Application : Context
    {
        public static Context Context { get; } = new Application();
    }
}

namespace Android.Content
{
    public class Context
    {
        public ContentResolver ContentResolver { get; } = new ContentResolver();

        public Res.AssetManager Assets { get; } = new Res.AssetManager();

        /// <summary>The package name that the app's manifest declares.</summary>
        public string PackageName => (string)Launcher.Manifest.Root.Attribute("package");

        public void StartActivity(Intent intent) => Launcher.StartActivity(intent);
    }

    public class ContentResolver
    {
        public Stream OpenInputStream(Android.Net.Uri uri) =>
            uri.Scheme == "file" ? File.OpenRead(uri.Path) : throw new FileNotFoundException("No content provider: " + uri);
    }

    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 1,
        NewTask = 0x10000000
    }

    public class Intent
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string ExtraStream = "android.intent.extra.STREAM";
        public const string ExtraIntent = "android.intent.extra.INTENT";
        public const string ExtraTitle = "android.intent.extra.TITLE";

        private readonly Dictionary<string, object> _extras = new Dictionary<string, object>();

        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        /// <summary>
        /// The context is ignored here, while Android's Intent takes the component's package from
        /// it.
        /// </summary>
        public Intent(Context context, Type type)
        {
            Component = type;
        }

        public string Action { get; set; }
        public Android.Net.Uri Data { get; set; }
        public string Type { get; set; }
        public Type Component { get; set; }
        public ActivityFlags Flags { get; set; }

        public Intent SetAction(string action)
        {
            Action = action;
            return this;
        }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public Intent SetDataAndType(Android.Net.Uri data, string type)
        {
            Data = data;
            Type = type;
            return this;
        }

        public Intent PutExtra(string name, object value)
        {
            _extras[name] = value;
            return this;
        }

        public object GetParcelableExtra(string name) => _extras.TryGetValue(name, out var value) ? value : null;

        public string GetStringExtra(string name) => GetParcelableExtra(name) as string;

        public static Intent CreateChooser(Intent target, string title) =>
            new Intent(ActionChooser).PutExtra(ExtraIntent, target).PutExtra(ExtraTitle, title);

        public override string ToString() => $"{Action} {Data} {Type} ({Flags})";
    }
}

namespace Android.Net
{
    public class Uri
    {
        private readonly string _text;

        private Uri(string text)
        {
            _text = text;
        }

        public static Uri Parse(string text) => new Uri(text);

        public static Uri FromFile(Java.IO.File file) => new Uri(new System.Uri(file.AbsolutePath).AbsoluteUri);

        /// <summary>
        /// Scheme and Path throw UriFormatException for text that is not an absolute address, where
        /// Android's Uri returns null.
        /// </summary>
        public string Scheme => new System.Uri(_text).Scheme;

        public string Path => new System.Uri(_text).LocalPath;

        public string LastPathSegment => System.Uri.UnescapeDataString(_text.TrimEnd('/').Split('/').Last());

        public override string ToString() => _text;
    }
}

namespace Android.Webkit
{
    public class WebSettings
    {
        public bool AllowUniversalAccessFromFileURLs { get; set; }
        public bool AllowFileAccess { get; set; }
        public bool AllowFileAccessFromFileURLs { get; set; }
        public bool DisplayZoomControls { get; set; }
        public bool BuiltInZoomControls { get; set; }
    }

    public class WebView : Android.Views.View
    {
        public WebView(Context context) : base(context)
        {
        }

        public WebSettings Settings { get; } = new WebSettings();

        public string Url { get; private set; }

        /// <summary>
        /// Only records the address and loads no page, unlike Android's WebView.
        /// </summary>
        public void LoadUrl(string url) => Url = url;
    }

    public class MimeTypeMap
    {
        public static MimeTypeMap Singleton { get; } = new MimeTypeMap();

        /// <summary>The MIME type of a file extension, or null when it is not known.</summary>
        public string GetMimeTypeFromExtension(string extension)
        {
            var type = System.Web.MimeMapping.GetMimeMapping("file." + extension);
            return type == "application/octet-stream" ? null : type;
        }
    }
}

namespace Android.Support.V4.Content
{
    public class FileProvider
    {
        /// <summary>
        /// The content:// address of a file, for a provider that the manifest declares with this
        /// authority; the file must lie under one of the roots of the provider's paths file.
        /// </summary>
        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file)
        {
            XNamespace android = "http://schemas.android.com/apk/res/android";
            var provider = Launcher.Manifest.Descendants("provider").FirstOrDefault(p => (string)p.Attribute(android + "authorities") == authority)
                ?? throw new ArgumentException("Couldn't find meta-data for provider with authority " + authority);
            var resource = ((string)provider.Element("meta-data").Attribute(android + "resource")).TrimStart('@');
            var paths = XDocument.Load(Path.Combine(Launcher.AppDir, "Resources", resource + ".xml")).Root.Elements();
            foreach (var path in paths)
            {
                // Every path element other than cache-path is rooted at the Personal folder, so
                // external-path and the like map there too. Android's FileProvider roots each kind
                // at its own directory.
                var root = Path.GetFullPath(Path.Combine(path.Name == "cache-path" ? Path.GetTempPath()
                    : Environment.GetFolderPath(Environment.SpecialFolder.Personal), (string)path.Attribute("path")));
                if (file.AbsolutePath.StartsWith(root.TrimEnd('/') + "/"))
                    return Android.Net.Uri.Parse($"content://{authority}/{path.Attribute("name").Value}/{file.AbsolutePath.Substring(root.TrimEnd('/').Length + 1)}");
            }
            throw new ArgumentException("Failed to find configured root that contains " + file.AbsolutePath);
        }
    }
}

namespace Java.IO
{
    public class File
    {
        public File(string path)
        {
            AbsolutePath = System.IO.Path.GetFullPath(path);
        }

        public string AbsolutePath { get; }

        /// <summary>
        /// False for a directory, unlike Java's File.exists, which is true for directories too.
        /// </summary>
        public bool Exists() => System.IO.File.Exists(AbsolutePath);

        public Java.Net.URI ToURI() => new Java.Net.URI("file:" + AbsolutePath);

        /// <summary>A new empty file in the app's cache folder.</summary>
        public static File CreateTempFile(string prefix, string suffix)
        {
            // A null suffix adds nothing here, while Java uses ".tmp".
            var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), prefix + Guid.NewGuid().ToString("N").Substring(0, 8) + suffix);
            System.IO.File.WriteAllBytes(path, new byte[0]);
            return new File(path);
        }
    }

    public class OutputStream
    {
        protected Stream Stream;

        public Task WriteAsync(byte[] buffer) => Stream.WriteAsync(buffer, 0, buffer.Length);

        public Task FlushAsync() => Stream.FlushAsync();

        public void Close() => Stream.Close();
    }

    public class FileOutputStream : OutputStream
    {
        public FileOutputStream(File file)
        {
            Stream = new FileStream(file.AbsolutePath, FileMode.Create, FileAccess.Write);
        }
    }
}

namespace Java.Net
{
    public class URI
    {
        private readonly string _text;

        public URI(string text)
        {
            _text = text;
        }

        public URL ToURL() => new URL(_text);

        public override string ToString() => _text;
    }

    public class URL
    {
        private readonly string _text;

        public URL(string text)
        {
            _text = text;
        }

        public override string ToString() => _text;
    }
}
