/*
 * Browses an opened sDoc document and opens its files. OnNavigatedTo reads the document's bytes.
 * Open decides from the header how to unlock them and keeps the unlocked DocGen in _doc.
 * ShowFolder builds the list for the current folder from the document's file list. Selected either
 * moves into a folder or decrypts the chosen file from the kept bytes and shows it: PDFs go to the
 * PDF viewer page, other files to the file service. GoUp answers the BackButton message by moving
 * up a folder, and _folder carries the current folder between these calls.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Core.Models;
using Core.Services;
using Core.Utils;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Navigation;
using sDocReader.Views;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace sDocReader.ViewModels
{
    public class MainPageViewModel : BindableBase, INavigationAware
    {
        private readonly INavigationService _navigationService;
        private readonly IFileService _fileService = DependencyService.Get<IFileService>();
        private string _title;
        private string _breadcrumb;
        private ObservableCollection<sFile> _directories = new ObservableCollection<sFile>();
        private string _fileName;
        /// <summary>
        /// The whole document's bytes; each reader gets a new MemoryStream over them, so every
        /// DocGen and Decrypt call starts reading at position 0.
        /// </summary>
        private byte[] _document;
        private DocGen _doc;
        /// <summary>
        /// The document's entries. The Index that ShowFolder puts in each sFile points into this
        /// list, so the list must be the one the shown items were built from.
        /// </summary>
        private List<cDocument> _files = new List<cDocument>();
        /// <summary>
        /// The folder being shown: "" at the top, otherwise names joined by '/', such as "A/B".
        /// </summary>
        private string _folder = "";

        public MainPageViewModel(INavigationService navigationService)
        {
            _navigationService = navigationService;
            SelectedCommand = new DelegateCommand<sFile>(Selected);
            // A BackButton message from any sender moves the list up one folder through GoUp.
            MessagingCenter.Subscribe<object>(this, "BackButton", _ => GoUp());
        }

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public string Breadcrumb
        {
            get => _breadcrumb;
            set => SetProperty(ref _breadcrumb, value);
        }

        public ObservableCollection<sFile> Directories
        {
            get => _directories;
            set => SetProperty(ref _directories, value);
        }

        public DelegateCommand<sFile> SelectedCommand { get; }

        public void OnNavigatedFrom(NavigationParameters parameters)
        {
        }

        public async void OnNavigatedTo(NavigationParameters parameters)
        {
            // A navigation without a FilePath leaves the document, title and folder as they were.
            if (!parameters.ContainsKey("FilePath"))
                return;

            _fileName = parameters.GetValue<string>("FileName");
            Title = _fileName;
            _document = File.ReadAllBytes(parameters.GetValue<string>("FilePath"));
            // Open shows its own alert when it fails; only a success replaces the file list and
            // shows the top folder.
            if (await Open())
            {
                _files = _doc.Files;
                ShowFolder("");
            }
        }

        /// <summary>Opens the document with what its type needs: the user's key or a password.</summary>
        private async Task<bool> Open()
        {
            // This DocGen, made from the bytes alone, is used only for its header values:
            // Outdateded, Type and UID.
            var header = new DocGen(new MemoryStream(_document));
            if (header.Outdateded)
            {
                await UserDialogs.Instance.AlertAsync("This document has expired.", _fileName);
                return false;
            }

            switch (header.Type)
            {
                case DocGen.CrypType.key:
                    var key = new DocKey();
                    bool loaded;
                    try
                    {
                        // The key file is loaded with the PIN kept in secure storage and the UID
                        // named in the document's header. Any exception counts as not loaded.
                        loaded = key.LoadKey(_fileService.GetLocalFilePath("key.pkf"), await SecureStorage.GetAsync("PIN"), header.UID);
                    }
                    catch (Exception)
                    {
                        loaded = false;
                    }
                    if (!loaded)
                    {
                        await UserDialogs.Instance.AlertAsync("This document is for a key that this app does not hold.", _fileName);
                        return false;
                    }
                    _doc = new DocGen(new MemoryStream(_document), key);
                    return true;
                case DocGen.CrypType.pwd:
                // sDocInit asks for a password just as pwd does, but only pwd documents are
                // checked with Validate before being opened.
                case DocGen.CrypType.sDocInit:
                    var password = await UserDialogs.Instance.PromptAsync("Password", _fileName, inputType: InputType.Password);
                    // Cancelling the prompt ends the open without any further alert.
                    if (!password.Ok)
                        return false;
                    if (header.Type == DocGen.CrypType.pwd && !new DocGen(new MemoryStream(_document), password.Text).Validate())
                    {
                        await UserDialogs.Instance.AlertAsync("The password is wrong.", _fileName);
                        return false;
                    }
                    _doc = new DocGen(new MemoryStream(_document), password.Text);
                    return true;
                case DocGen.CrypType.cert:
                    await UserDialogs.Instance.AlertAsync("This document needs a certificate, and this app holds none.", _fileName);
                    return false;
                // Any Type not listed above gets the not-an-sDoc alert.
                default:
                    await UserDialogs.Instance.AlertAsync("This file is not an sDoc document.", _fileName);
                    return false;
            }
        }

        /// <summary>Lists the sub-folders, then the files, of the folder ("" is the top, "A/B" a sub-folder).</summary>
        private void ShowFolder(string folder)
        {
            _folder = folder;
            // At the top the breadcrumb ends in a slash, for example "report.sdoc/".
            Breadcrumb = _fileName + "/" + folder;
            // Example: for folder "A/B", path is [A, B]. An entry whose Folder is "A\B\C" splits
            // to [A, B, C], matches on its first two parts and adds C as a sub-folder. Folder
            // "A/B" adds the file itself, and Folder "A" is skipped because [A] is not [A, B].
            var path = folder.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            // The set keeps each sub-folder name once, however many files lie under it, and keeps
            // the names in order.
            var folders = new SortedSet<string>();
            var files = new List<sFile>();

            for (var i = 0; i < _files.Count; i++)
            {
                // A null Folder counts as the top folder, and both slash kinds separate parts.
                var parts = (_files[i].Folder ?? "").Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
                if (!parts.Take(path.Length).SequenceEqual(path))
                    continue;
                if (parts.Length > path.Length)
                    folders.Add(parts[path.Length]);
                else
                    files.Add(new sFile { OriginalName = _files[i].DisplayName, FullName = _files[i].Fullname, Index = i, Icon = Icon(_files[i].DisplayName), IconColor = "#009E8D" });
            }

            // Folders come first, then files in the document's own order.
            Directories = new ObservableCollection<sFile>(folders
                .Select(name => new sFile { OriginalName = name, IsDirectory = true, Icon = "fa-folder", IconColor = "#FFA500" })
                .Concat(files));
        }

        /// <summary>
        /// The extension is compared in lower case. A name with no extension gives "" and so gets
        /// the generic fa-file.
        /// </summary>
        private static string Icon(string name)
        {
            switch (Path.GetExtension(name).ToLowerInvariant())
            {
                case ".pdf": return "fa-file-pdf";
                case ".doc": case ".docx": return "fa-file-word";
                case ".xls": case ".xlsx": return "fa-file-excel";
                case ".jpg": case ".jpeg": case ".png": case ".gif": return "fa-file-image";
                case ".txt": return "fa-file-alt";
                default: return "fa-file";
            }
        }

        private async void Selected(sFile file)
        {
            if (file.IsDirectory)
            {
                // Names are joined with '/', the separator ShowFolder splits on, so folder B
                // inside "A" becomes "A/B".
                ShowFolder(_folder == "" ? file.OriginalName : _folder + "/" + file.OriginalName);
                return;
            }

            var document = _files[file.Index];
            byte[] content;
            try
            {
                // A CryptographicException from Decrypt is reported as a wrong password, and
                // nothing is shown.
                content = _doc.Decrypt(new MemoryStream(_document), document.Fullname, document.AlternativView);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                await UserDialogs.Instance.AlertAsync("The password is wrong.", _fileName);
                return;
            }
            // PDFs are written out and shown in PdfViewerPage, which gets the written path and the
            // name; any other type goes to the file service's OpenFile.
            if (Path.GetExtension(document.DisplayName).ToLowerInvariant() == ".pdf")
            {
                var path = _fileService.WriteFile(document.DisplayName, content);
                await _navigationService.NavigateAsync("PdfViewerPage", new NavigationParameters { { "FilePath", path }, { "FileName", document.DisplayName } });
            }
            else
            {
                await _fileService.OpenFile(document.DisplayName, content);
            }
        }

        /// <summary>Back goes up one folder; at the top, the system's back runs.</summary>
        private void GoUp()
        {
            // BackButton is true below the top and false at the top, where the folder is left
            // unchanged. Going up, "A/B" becomes "A" and "A" becomes "".
            MainPage.BackButton = _folder != "";
            if (_folder != "")
                ShowFolder(_folder.Contains("/") ? _folder.Substring(0, _folder.LastIndexOf('/')) : "");
        }
    }
}
