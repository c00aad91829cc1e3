// Stand-in for Xamarin.Essentials' SecureStorage (the served package's netstandard build only
// throws): the values are kept in a file in the user's Personal folder, as the device keeps them.
using System.Threading.Tasks;
using Plugin.Settings;

namespace Xamarin.Essentials
{
    public static class SecureStorage
    {
        private static readonly FileSettings Store = new FileSettings("securestorage.txt");

        public static Task<string> GetAsync(string key) => Task.FromResult(Store.GetValueOrDefault(key, (string)null));

        public static Task SetAsync(string key, string value)
        {
            Store.AddOrUpdateValue(key, value);
            return Task.CompletedTask;
        }

        public static bool Remove(string key)
        {
            var values = Store.Read();
            var removed = values.Remove(key);
            Store.Write(values);
            return removed;
        }

        public static void RemoveAll() => Store.Write(new System.Collections.Generic.Dictionary<string, string>());
    }
}
