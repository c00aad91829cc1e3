/*
 * Runs the Android app as a separate mono process for each Run call and drives it through its text
 * screen. Each call feeds a semicolon-separated script of screen commands on standard input and
 * asserts on the screen text the app prints. Every test instance gets its own HOME folder, so what
 * one Run stores (secure storage, key file, documents) carries into the next Run of the same test
 * but not into other tests. The shared key server fixture supplies the address that registration
 * publishes keys to.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Core.Utils;
using Core.Utils.RestApi;
using Plugin.Settings;
using Xunit;
using static Tests.DocHelper;

namespace Tests
{
    /// <summary>The app as the device stand-in runs it, driven through its screen.</summary>
    [Collection("key server")]
    public class AppTests
    {
        /// <summary>
        /// PIN the app holds after a first start (the first test asserts Stored("PIN") equals it);
        /// entering it at Login leads to the Register screen while no key is registered.
        /// </summary>
        private const string InitialPin = "user@mail.example";
        private readonly KeyServerFixture _server;
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets a fresh folder; it is HOME for
        /// every Run and also holds the documents the tests write.
        /// </summary>
        private readonly string _home = NewFolder();

        public AppTests(KeyServerFixture server)
        {
            _server = server;
        }

        private string Run(string commands, params string[] arguments)
        {
            // Finds the app's build output by swapping the tests/bin part of this assembly's
            // folder for the app project's bin, keeping the rest of the path (configuration and
            // framework folders) the same.
            var output = AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("tests", "bin"), Path.Combine("sDocReader.Droid", "bin"));
            var device = Path.Combine(output, "AndroidDevice.exe");
            // The app dll is the first argument to AndroidDevice.exe; extra arguments such as a
            // document path or "--send" follow it.
            var info = new ProcessStartInfo("mono", $"\"{device}\" \"{Path.Combine(output, "sDocReaderDroid.dll")}\" " + string.Join(" ", arguments))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            // The tests read securestorage.txt and key.pkf straight from this folder, so the app's
            // stored files land here.
            info.EnvironmentVariables["HOME"] = _home;
            // Points the app at the fixture's key server instead of any configured address.
            info.EnvironmentVariables["SDOC_KEYSERVER"] = _server.Address;
            var phone = Process.Start(info);
            // Each semicolon becomes a line break and "quit" is appended, e.g. "press Login;press
            // OK" is sent as "press Login\npress OK\nquit\n", so the app always ends after the
            // script.
            phone.StandardInput.Write(commands.Replace(";", "\n") + "\nquit\n");
            // Closing standard input tells the app no more commands follow.
            phone.StandardInput.Close();
            // All output is read before WaitForExit, so a full output pipe cannot stall the child
            // while the test waits.
            var screen = phone.StandardOutput.ReadToEnd();
            phone.WaitForExit();
            // Every Run fails on the crash marker, even in tests that only look for one line of
            // the screen.
            Assert.DoesNotContain("(the app crashed)", screen);
            return screen;
        }

        /// <summary>
        /// Screens are separated by "----"; this keeps the text from the last marker on, so asserts
        /// see only the final screen, and Substring throws when the output holds no marker.
        /// </summary>
        private static string LastScreen(string screen) => screen.Substring(screen.LastIndexOf("----", StringComparison.Ordinal));

        private string Document(params cDocument[] files)
        {
            // Each call overwrites the same report.sdoc, always with the password "secret" that
            // the scripts enter.
            var path = Path.Combine(_home, "report.sdoc");
            File.WriteAllBytes(path, PasswordDocument("secret", files));
            return path;
        }

        /// <summary>
        /// Logs in with the initial PIN to reach the Register screen, then fills field 1 with the
        /// mail and field 2 with the PIN; it only works while no key is registered yet.
        /// </summary>
        private void Register(string mail, string pin) =>
            Run($"enter 1 {InitialPin};press Login;enter 1 {mail};enter 2 {pin};press Register");

        /// <summary>
        /// Reads the app's storage file directly rather than through the app.
        /// </summary>
        private string Stored(string name) => new FileSettings(Path.Combine(_home, "securestorage.txt")).Read()[name];

        [Fact]
        public void FirstStartClearsSecureStorageAndRoutesToLogin()
        {
            // Seeds an entry in the storage file before the app has ever run in this HOME.
            File.WriteAllText(Path.Combine(_home, "securestorage.txt"), "password_init=x");
            Assert.Contains("== Login ==", Run(""));
            Assert.Equal(InitialPin, Stored("PIN"));

            // Logging in with the initial PIN lands on Register, and a later plain start opens
            // Register again because no key was registered.
            Assert.Contains("== Register ==", LastScreen(Run($"enter 1 {InitialPin};press Login")));
            Assert.Contains("== Register ==", Run(""));
        }

        [Fact]
        public void LoginTellsAnEmptyOrWrongPin()
        {
            // First an empty PIN (its alert dismissed with OK), then a wrong PIN; only the second
            // alert is on the last screen.
            var screen = Run("press Login;press OK;enter 1 0000;press Login");
            Assert.Contains("ALERT Login: Please enter your PIN.", screen);
            Assert.Contains("ALERT Login: The PIN is wrong.", LastScreen(screen));
        }

        [Fact]
        public async System.Threading.Tasks.Task RegisteredKeyIsPublishedAndLogsIn()
        {
            // Pressing Register with both fields empty only raises an alert.
            Assert.Contains("ALERT Register: Please enter your e-mail address and a PIN.", Run($"enter 1 {InitialPin};press Login;press Register"));
            Register("reader@mail.example", "4321");
            // Registration published the key on the fixture's server under the typed mail.
            Assert.True(await sDocRestApi.HasPublicKey("reader@mail.example"));
            // The UID the app stored equals the UID the server returns for that mail.
            Assert.Equal(Stored("UID"), (await sDocRestApi.GetPublicKey("reader@mail.example")).UID);

            Assert.Contains("== Login ==", Run(""));
            // Once a key is registered, the initial PIN is refused.
            Assert.Contains("ALERT Login: The PIN is wrong.", Run($"enter 1 {InitialPin};press Login"));
            // The registered PIN leads past Login to a screen with an empty title.
            Assert.Contains("----\n==  ==", LastScreen(Run("enter 1 4321;press Login")));
        }

        [Fact]
        public void OpenedDocumentIsBrowsedOnce()
        {
            // One file under Notes, one under the nested folder Reports\2026 written with a
            // backslash, one at the document root.
            var doc = Document(NewFile(_home, "a.txt", "a", "Notes"), NewFile(_home, "b.txt", "b", @"Reports\2026"), NewFile(_home, "c.txt", "c"));
            // Enters the password, opens row 2 (Reports), then row 1 (2026), then goes back once.
            var screen = Run("enter 1 secret;press OK;tap 2;tap 1;back", doc);
            // The root shows only the first segment of each folder path, so Reports\2026 appears
            // as Reports/, followed by the root file c.txt.
            Assert.Contains("== report.sdoc ==\nreport.sdoc/\n[row 1] fa-folder Notes/\n[row 2] fa-folder Reports/\n[row 3] fa-file-alt c.txt", screen);
            Assert.Contains("report.sdoc/Reports/2026\n[row 1] fa-file-alt b.txt", screen);
            // One back from Reports/2026 returns to Reports, not to the root.
            Assert.Contains("report.sdoc/Reports\n[row 1] fa-folder 2026/", LastScreen(screen));
            // Back on the document root ends the app.
            Assert.Contains("(the app has finished)", Run("enter 1 secret;press OK;back", doc));

            // Opening a document does not change where a plain start goes.
            Assert.Contains("== Login ==", Run(""));
        }

        [Fact]
        public void SharedDocumentOpensAsAViewedOne()
        {
            // With "--send" the shared file opens with the same password prompt, titled with the
            // file name.
            Assert.Contains("PROMPT report.sdoc: Password", Run("", "--send", Document(NewFile(_home, "a.txt", "a"))));
        }

        [Fact]
        public void PdfOpensInTheViewer()
        {
            var screen = Run("enter 1 secret;press OK;tap 1", Document(NewFile(_home, "b.pdf", "%PDF-1.4")));
            // The PDF is extracted into HOME and shown in the bundled pdf.js viewer page with that
            // file as its parameter.
            Assert.Contains($"== b.pdf ==\n[web] file:///android_asset/pdfjs/web/viewer.html?file=file:{_home}/b.pdf (asset found)", screen);
            // The extracted file holds exactly the original content.
            Assert.Equal("%PDF-1.4", File.ReadAllText(Path.Combine(_home, "b.pdf")));
        }

        [Fact]
        public void OtherFileGoesToTheChooser()
        {
            var screen = Run("enter 1 secret;press OK;tap 1", Document(NewFile(_home, "a.txt", "a")));
            // Any other file is offered to other apps through a view intent with a FileProvider
            // content URI under the cache folder.
            Assert.Contains("CHOOSER Choose an app: android.intent.action.VIEW content://com.sdocreader.droid.providers.FileProvider/cache/sdoc", screen);
            // The intent carries text/plain, a read grant and NewTask.
            Assert.Contains("reader text/plain (GrantReadUriPermission, NewTask)", screen);
        }

        [Fact]
        public void KeyDocumentOpensWithTheRegisteredKey()
        {
            // The app writes key.pkf into HOME; loading it here with the PIN and the stored UID
            // yields the same key the app holds.
            Register("reader@mail.example", "4321");
            var key = new DocKey();
            Assert.True(key.LoadKey(Path.Combine(_home, "key.pkf"), "4321", Stored("UID")));
            // A version 1.1 header carrying the key's UID, encrypted by DocGen with that key.
            var stream = Header("1.1", key.UID);
            new DocGen(stream, key) { Files = new List<cDocument> { NewFile(_home, "a.txt", "a") } }.Encrypt();
            var path = Path.Combine(_home, "key.sdoc");
            File.WriteAllBytes(path, stream.ToArray());

            // A key document opens straight to its list, with no password prompt.
            Assert.Contains("== key.sdoc ==\nkey.sdoc/\n[row 1] fa-file-alt a.txt", Run("", path));
            // A header for a UID the app holds no key for.
            File.WriteAllBytes(path, Header("1.1", "another-uid").ToArray());
            Assert.Contains("ALERT key.sdoc: This document is for a key that this app does not hold.", Run("", path));
        }

        [Fact]
        public void WrongPasswordOrExpiryListsNothing()
        {
            var doc = Document(NewFile(_home, "a.txt", "a"));
            // A wrong password gives an alert instead of a list.
            Assert.Contains("ALERT report.sdoc: The password is wrong.", Run("enter 1 wrong;press OK", doc));

            // A version 1.3 document encrypted with "pw".
            var init = Header("1.3", "init-uid");
            new DocGen(init, "pw") { Files = new List<cDocument> { NewFile(_home, "b.txt", "b") } }.Encrypt();
            var path = Path.Combine(_home, "init.sdoc");
            File.WriteAllBytes(path, init.ToArray());
            // Even after a tap, the last screen for a wrong password is still the alert.
            Assert.Contains("ALERT init.sdoc: The password is wrong.", LastScreen(Run("enter 1 other;press OK;tap 1", path)));

            // Replaces the date attribute value that PasswordDocument writes with a larger one.
            File.WriteAllText(doc, File.ReadAllText(doc).Replace("date=\"621040608000000000\"", "date=\"630000000000000000\""));
            var screen = Run("", doc);
            Assert.Contains("ALERT report.sdoc: This document has expired.", screen);
            // An expired document lists no rows at all.
            Assert.DoesNotContain("[row", screen);
        }
    }
}
