// The device stand-in's launcher, which plays the part of the phone:
//   mono AndroidDevice.exe <app assembly> [--send] [document]
// finds the app's MainLauncher activity and starts it, with ActionView and a file:// Uri for a
// document (ActionSend with it as ExtraStream after --send; ActionMain without one). Callbacks run
// one at a time on the main thread, as on Android. After each step it prints the screen as text,
// then reads one command a line from standard input:
//   enter N TEXT   types TEXT into entry N      press TEXT   presses the button (or dialog button)
//   tap N          taps row N of the list       back         the back button
//   quit
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;
using Application = Xamarin.Forms.Application;

namespace AndroidDevice
{
    public static class Launcher
    {
        private static readonly BlockingCollection<Action> Queue = new BlockingCollection<Action>();
        private static readonly List<Activity> Activities = new List<Activity>();
        private static readonly Dictionary<VisualElement, WebViewRenderer> WebViews = new Dictionary<VisualElement, WebViewRenderer>();
        private static Thread _mainThread;
        private static int _operations;
        private static Intent _chooser;
        private static string _promptText = "";
        private static List<Entry> _entries = new List<Entry>();
        private static List<Button> _buttons = new List<Button>();
        private static ListView _list;

        public static string AppDir { get; private set; }

        public static XDocument Manifest { get; private set; }

        /// <summary>The alerts and prompts on the screen, the newest last.</summary>
        public static List<object> Dialogs { get; } = new List<object>();

        public static bool IsInvokeRequired => Thread.CurrentThread != _mainThread;

        public static int Main(string[] args)
        {
            _mainThread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(new MainThreadContext());
            var app = Assembly.LoadFrom(args[0]);
            AppDir = Path.GetDirectoryName(Path.GetFullPath(args[0]));
            Manifest = XDocument.Load(Path.Combine(AppDir, "Properties", "AndroidManifest.xml"));

            var document = args.Skip(1).FirstOrDefault(a => a != "--send");
            var intent = new Intent(document == null ? Intent.ActionMain : args.Contains("--send") ? Intent.ActionSend : Intent.ActionView)
            {
                Component = app.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true)
            };
            if (document != null && intent.Action == Intent.ActionSend)
                intent.PutExtra(Intent.ExtraStream, Android.Net.Uri.FromFile(new Java.IO.File(document)));
            else if (document != null)
                intent.Data = Android.Net.Uri.FromFile(new Java.IO.File(document));
            StartActivity(intent);

            while (true)
            {
                RunUntilIdle();
                if (Activities.Count == 0)
                {
                    Console.WriteLine("(the app has finished)");
                    return 0;
                }
                PrintScreen();
                var line = Console.ReadLine();
                if (line == null || line.Trim() == "quit")
                    return 0;
                Console.WriteLine("> " + line);
                Post(() =>
                {
                    try
                    {
                        Command(line.Trim());
                    }
                    catch (Exception e) when (e is InvalidOperationException || e is ArgumentException || e is FormatException || e is NullReferenceException)
                    {
                        Console.WriteLine("(not on the screen) " + line);
                    }
                });
            }
        }

        public static void Post(Action action) => Queue.Add(action);

        /// <summary>Starts an activity after the current callback returns; a chooser is shown on the screen.</summary>
        public static void StartActivity(Intent intent) => Post(() =>
        {
            // A chooser starts nothing here: it is only kept so that the next screen prints it
            // once. Android instead lets the user pick an app to receive the wrapped intent.
            if (intent.Action == Intent.ActionChooser)
            {
                _chooser = intent;
                return;
            }
            var previous = Activities.LastOrDefault();
            var activity = (Activity)Activator.CreateInstance(intent.Component);
            activity.Intent = intent;
            Activities.Add(activity);
            if (previous?.GetType().GetCustomAttribute<ActivityAttribute>()?.NoHistory == true)
                Activities.Remove(previous);
            activity.Start();
        });

        public static void Finish(Activity activity) => Activities.Remove(activity);

        public static void Quit() => Activities.Clear();

        public static void LoadApplication(Activity activity, Application application)
        {
            Application.Current = application;
            application.DescendantAdded += (sender, e) => AddRenderer(activity, e.Element);
            application.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(Application.MainPage))
                    ShowMainPage(activity, application);
            };
            ShowMainPage(activity, application);
        }

        private static void ShowMainPage(Context context, Application application)
        {
            foreach (var element in Walk(application))
                AddRenderer(context, element);
        }

        /// <summary>Shows an element, as the platform does: it is enabled, and gets its renderer if one is registered.</summary>
        private static void AddRenderer(Context context, Element element)
        {
            if (element is VisualElement visual)
                visual.IsPlatformEnabled = true;
            // Only an element whose registered handler is a WebViewRenderer gets a renderer here,
            // at most one per element. The Xamarin.Forms Android platform creates a renderer for
            // every visual element it shows.
            var type = element is VisualElement view && !WebViews.ContainsKey(view) ? Registrar.Registered.GetHandlerType(element.GetType()) : null;
            if (type == null || !typeof(WebViewRenderer).IsAssignableFrom(type))
                return;
            var renderer = (WebViewRenderer)Activator.CreateInstance(type, context);
            WebViews[(VisualElement)element] = renderer;
            renderer.SetElement((VisualElement)element);
        }

        /// <summary>Runs the main thread's callbacks until nothing is left to do but wait for the user.</summary>
        private static void RunUntilIdle()
        {
            // Android's main looper never returns, but this loop does. It returns once the queue
            // has stayed empty for 10 ms and, at that moment, no async void call is counted as
            // running, a dialog is up, or 30 seconds have passed since the call began. Callbacks
            // still queued then run on the next call.
            var deadline = DateTime.Now.AddSeconds(30);
            while (true)
            {
                if (Queue.TryTake(out var action, 10))
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("(the app crashed) " + e);
                        Environment.Exit(1);
                    }
                }
                else if (_operations == 0 || Dialogs.Count > 0 || DateTime.Now > deadline)
                {
                    return;
                }
            }
        }

        private static IEnumerable<Element> Walk(Element element) =>
            new[] { element }.Concat(((IElementController)element).LogicalChildren.SelectMany(Walk));

        private static void PrintScreen()
        {
            Console.WriteLine($"---- {Activities.Last().GetType().Name} ----");
            var page = Application.Current?.MainPage;
            if (page is NavigationPage navigation)
                page = navigation.CurrentPage;
            _entries = new List<Entry>();
            _buttons = new List<Button>();
            _list = null;
            if (page != null)
            {
                Console.WriteLine($"== {page.Title} ==");
                foreach (var element in Walk(page))
                    Print(element);
            }
            foreach (var dialog in Dialogs)
            {
                if (dialog is AlertArguments alert)
                    Console.WriteLine($"ALERT {alert.Title}: {alert.Message} [{string.Join("] [", new[] { alert.Accept, alert.Cancel }.Where(b => b != null))}]");
                else if (dialog is PromptArguments prompt)
                    Console.WriteLine($"PROMPT {prompt.Title}: {prompt.Message} [entry 1] {new string('*', _promptText.Length)} [{prompt.Accept}] [{prompt.Cancel}]");
            }
            if (_chooser != null)
                Console.WriteLine($"CHOOSER {_chooser.GetStringExtra(Intent.ExtraTitle)}: {_chooser.GetParcelableExtra(Intent.ExtraIntent)}");
            _chooser = null;
        }

        private static void Print(Element element)
        {
            switch (element)
            {
                case Entry entry:
                    _entries.Add(entry);
                    Console.WriteLine($"[entry {_entries.Count}] {entry.Placeholder}: {(entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text)}");
                    break;
                case Button button:
                    _buttons.Add(button);
                    Console.WriteLine($"[button] {button.Text}");
                    break;
                case Label label when !string.IsNullOrEmpty(label.Text):
                    Console.WriteLine(label.Text);
                    break;
                case ListView list:
                    _list = list;
                    var cells = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
                    for (var i = 0; i < cells.Count; i++)
                    {
                        var texts = Walk(((ViewCell)cells[i]).View).OfType<Label>().Select(l => l.Text);
                        Console.WriteLine($"[row {i + 1}] {string.Join(" ", texts)}");
                    }
                    break;
                case WebView web when WebViews.ContainsKey(web):
                    var url = WebViews[web].Control.Url ?? "";
                    const string assets = "file:///android_asset/";
                    var asset = url.StartsWith(assets) ? url.Substring(assets.Length).Split('?')[0] : null;
                    var found = asset != null && Android.App.Application.Context.Assets.List(Path.GetDirectoryName(asset)).Contains(Path.GetFileName(asset));
                    Console.WriteLine($"[web] {url}" + (asset == null ? "" : found ? " (asset found)" : " (asset missing)"));
                    break;
            }
        }

        private static void Command(string line)
        {
            var words = line.Split(new[] { ' ' }, 3);
            var dialog = Dialogs.LastOrDefault();
            switch (words[0])
            {
                case "enter" when dialog is PromptArguments:
                    _promptText = words.Length > 2 ? words[2] : "";
                    break;
                case "enter":
                    _entries[int.Parse(words[1]) - 1].Text = words.Length > 2 ? words[2] : "";
                    break;
                case "press" when dialog != null:
                    Answer(dialog, line.Substring(6));
                    break;
                case "press":
                    ((IButtonController)_buttons.First(b => b.Text == line.Substring(6))).SendClicked();
                    break;
                case "tap":
                    var index = int.Parse(words[1]) - 1;
                    _list.NotifyRowTapped(index, ((ITemplatedItemsView<Cell>)_list).TemplatedItems[index]);
                    break;
                case "back" when dialog != null:
                    Answer(dialog, null);
                    break;
                case "back":
                    Activities.Last().OnBackPressed();
                    break;
                default:
                    Console.WriteLine("(unknown command) " + line);
                    break;
            }
        }

        private static void Answer(object dialog, string button)
        {
            Dialogs.Remove(dialog);
            if (dialog is AlertArguments alert)
                alert.SetResult(button != null && button == alert.Accept);
            else if (dialog is PromptArguments prompt)
                prompt.SetResult(button != null && button == prompt.Accept ? _promptText : null);
            _promptText = "";
        }

        /// <summary>Runs posted callbacks on the main thread and counts the async void calls still running.</summary>
        private class MainThreadContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => Queue.Add(() => d(state));

            public override void Send(SendOrPostCallback d, object state) => d(state);

            public override void OperationStarted() => Interlocked.Increment(ref _operations);

            public override void OperationCompleted() => Interlocked.Decrement(ref _operations);

            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
