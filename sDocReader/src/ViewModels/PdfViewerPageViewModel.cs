/*
 * Shows a PDF that the main page has written. On navigation it uses the file name as the title and
 * turns the written file's path into the viewer's address through the file service's GetPdfPath.
 */
using Core.Services;
using Prism.Mvvm;
using Prism.Navigation;
using Xamarin.Forms;

namespace sDocReader.ViewModels
{
    public class PdfViewerPageViewModel : BindableBase, INavigationAware
    {
        private string _title;
        private string _path;

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        /// <summary>The viewer's address of the written PDF, which SDWebViewRenderer loads.</summary>
        public string Path
        {
            get => _path;
            set => SetProperty(ref _path, value);
        }

        public void OnNavigatedFrom(NavigationParameters parameters)
        {
        }

        public void OnNavigatedTo(NavigationParameters parameters)
        {
            Title = parameters.GetValue<string>("FileName");
            Path = DependencyService.Get<IFileService>().GetPdfPath(parameters.GetValue<string>("FilePath"));
        }
    }
}
