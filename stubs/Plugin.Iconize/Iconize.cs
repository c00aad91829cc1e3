// Stand-in for Plugin.Iconize, which no registry serves: the modules App registers and the IconLabel
// that MainPage shows. The device stand-in has no fonts, so an IconLabel shows its icon's key
// (e.g. "fa-folder") as text.
using System.Collections.Generic;
using Xamarin.Forms;

namespace Plugin.Iconize
{
    public interface IIconModule
    {
        string FontFamily { get; }
    }

    public interface IIconizeModule
    {
        IIconizeModule With(IIconModule module);
    }

    public class Iconize : IIconizeModule
    {
        public static IList<IIconModule> Modules { get; } = new List<IIconModule>();

        public static IIconizeModule With(IIconModule module)
        {
            Modules.Add(module);
            return new Iconize();
        }

        IIconizeModule IIconizeModule.With(IIconModule module) => With(module);
    }

    public class IconLabel : Label
    {
    }
}

namespace Plugin.Iconize.Fonts
{
    public class FontAwesomeRegularModule : IIconModule
    {
        public string FontFamily => "FontAwesome5Regular";
    }

    public class FontAwesomeBrandsModule : IIconModule
    {
        public string FontFamily => "FontAwesome5Brands";
    }

    public class FontAwesomeSolidModule : IIconModule
    {
        public string FontFamily => "FontAwesome5Solid";
    }
}
