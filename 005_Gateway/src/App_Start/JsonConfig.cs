/*
 * Swaps MVC's built-in JsonValueProviderFactory for a LargeJsonValueProviderFactory, so MVC model
 * binding reads JSON through the replacement. Each call appends another instance.
 */
namespace Gateway.App_Start
{
    using System.Web.Mvc;

    public class JsonConfig
    {
        public static void RegisterJsonConfig()
        {
            ValueProviderFactory factory = null;

            foreach (ValueProviderFactory providerFactory in ValueProviderFactories.Factories)
            {
                // Only the first match is removed; if none is found, nothing is removed and the
                // new factory is still added.
                if (providerFactory.GetType().FullName == "System.Web.Mvc.JsonValueProviderFactory")
                {
                    factory = providerFactory;
                    break;
                }
            }

            if (factory != null)
            {
                ValueProviderFactories.Factories.Remove(factory);
            }

            LargeJsonValueProviderFactory jsonValueProviderFactory = new LargeJsonValueProviderFactory();
            ValueProviderFactories.Factories.Add(jsonValueProviderFactory);
        }
    }
}
