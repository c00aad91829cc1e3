// Stand-in for Acr.UserDialogs, which no registry serves: the alert and the prompt that the view
// models show. They go through the current page's DisplayAlert and DisplayPromptAsync, so the
// device shows them on its screen and answers them from its input.
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Acr.UserDialogs
{
    public enum InputType
    {
        Default,
        Password
    }

    public class PromptResult
    {
        public PromptResult(bool ok, string text)
        {
            Ok = ok;
            Text = text;
        }

        public bool Ok { get; }

        public string Text { get; }
    }

    public interface IUserDialogs
    {
        Task AlertAsync(string message, string title = null, string okText = null);

        Task<PromptResult> PromptAsync(string message, string title = null, string okText = null, string cancelText = null,
            string placeholder = "", InputType inputType = InputType.Default);
    }

    public class UserDialogs : IUserDialogs
    {
        public static IUserDialogs Instance { get; } = new UserDialogs();

        public Task AlertAsync(string message, string title = null, string okText = null) =>
            Application.Current.MainPage.DisplayAlert(title, message, okText ?? "OK");

        public async Task<PromptResult> PromptAsync(string message, string title = null, string okText = null, string cancelText = null,
            string placeholder = "", InputType inputType = InputType.Default)
        {
            var text = await Application.Current.MainPage.DisplayPromptAsync(title, message, okText ?? "OK", cancelText ?? "Cancel",
                placeholder, -1, Keyboard.Default, "");
            return new PromptResult(text != null, text);
        }
    }
}
