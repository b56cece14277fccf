/*
 * Turns on bundling and minification globally; the passed bundle collection is left unchanged,
 * with no bundles added.
 */
using System.Web;
using System.Web.Optimization;

namespace Gateway
{
    public class BundleConfig
    {
        // For more information on bundling, visit http://go.microsoft.com/fwlink/?LinkId=254725
        public static void RegisterBundles(BundleCollection bundles)
        {
            BundleTable.EnableOptimizations = true;
        }
    }
}
