// Stand-in for Microsoft.AspNet.Web.Optimization (not served here): the application's bundle table. The Gateway adds
// no bundle to it and its views render none, so the collection holds nothing.
namespace System.Web.Optimization
{
    public class BundleCollection
    {
    }

    public static class BundleTable
    {
        public static BundleCollection Bundles { get; } = new BundleCollection();

        public static bool EnableOptimizations { get; set; }
    }
}
