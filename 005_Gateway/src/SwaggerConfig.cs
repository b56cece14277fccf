/*
 * Enables Swagger for Web API as a single v1 document titled Gateway. It adds an
 * authorization-header operation filter and a token document filter, and serves the Swagger UI
 * with default settings.
 */
using System.Web.Http;
using Gateway;
using Swashbuckle.Application;
using System;
using Gateway.Filters;

namespace Gateway
{
    public class SwaggerConfig
    {
        public static void Register()
        {
            GlobalConfiguration.Configuration
                .EnableSwagger(c =>
                    {

                        c.SingleApiVersion("v1", "Gateway");
                        c.OperationFilter<AddAuthorizationHeaderParameterOperationFilter>();
                        c.IncludeXmlComments(GetXmlCommentsPath());
                        c.DocumentFilter<AuthTokenOperation>();

                    })
                .EnableSwaggerUi(c =>
                    {
                       
                    });
        }

        private static string GetXmlCommentsPath()
        {
            // Reads the XML doc file from bin under the app base directory; the path is joined
            // with Windows backslashes.
            return $@"{AppDomain.CurrentDomain.BaseDirectory}\bin\Gateway.xml";
        }
    }
}
