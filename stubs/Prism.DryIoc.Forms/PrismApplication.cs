// Stand-in for Prism.DryIoc.Forms, which no registry serves: the PrismApplication that App derives
// from, over the plain container of the Prism.Forms stand-in.
namespace Prism.DryIoc
{
    public abstract class PrismApplication : PrismApplicationBase
    {
        protected PrismApplication(IPlatformInitializer initializer = null) : base(initializer)
        {
        }
    }
}
