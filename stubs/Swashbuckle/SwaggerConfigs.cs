// Stand-in for Swashbuckle.Core's configuration (Swashbuckle.Application; not served here): EnableSwagger maps
// swagger/docs/{apiVersion} to the Swagger 2.0 document of the Web API's ApiExplorer, with the configured filters and
// XML comments; EnableSwaggerUi maps swagger/ui/{*assetPath} to a plain page listing the document's operations.
using System;
using System.Collections.Generic;
using System.Web.Http;
using System.Web.Http.Routing;
using Swashbuckle.Swagger;

namespace Swashbuckle.Application
{
    public static class HttpConfigurationExtensions
    {
        public static SwaggerEnabledConfiguration EnableSwagger(this HttpConfiguration httpConfig, Action<SwaggerDocsConfig> configure)
        {
            var config = new SwaggerDocsConfig();
            configure(config);
            httpConfig.Routes.MapHttpRoute("swagger_docsswagger/docs/{apiVersion}", "swagger/docs/{apiVersion}", null, null,
                new SwaggerDocsHandler(httpConfig, config));
            return new SwaggerEnabledConfiguration(httpConfig, config);
        }
    }

    public class SwaggerDocsConfig
    {
        internal Info Info { get; } = new Info();

        internal List<IOperationFilter> OperationFilters { get; } = new List<IOperationFilter>();

        internal List<IDocumentFilter> DocumentFilters { get; } = new List<IDocumentFilter>();

        internal List<string> XmlCommentsPaths { get; } = new List<string>();

        /// <summary>
        /// Returns the Info itself in this stub, where Swashbuckle returns a builder for further
        /// document details.
        /// </summary>
        public Info SingleApiVersion(string version, string title)
        {
            Info.version = version;
            Info.title = title;
            return Info;
        }

        public void OperationFilter<TFilter>() where TFilter : IOperationFilter, new() => OperationFilters.Add(new TFilter());

        public void DocumentFilter<TFilter>() where TFilter : IDocumentFilter, new() => DocumentFilters.Add(new TFilter());

        public void IncludeXmlComments(string filePath) => XmlCommentsPaths.Add(filePath);
    }

    public class SwaggerEnabledConfiguration
    {
        private readonly HttpConfiguration _httpConfig;
        private readonly SwaggerDocsConfig _config;

        internal SwaggerEnabledConfiguration(HttpConfiguration httpConfig, SwaggerDocsConfig config)
        {
            _httpConfig = httpConfig;
            _config = config;
        }

        public void EnableSwaggerUi(Action<SwaggerUiConfig> configure)
        {
            // The UI settings are built and then dropped, unlike Swashbuckle, which applies them
            // to the swagger-ui it serves.
            configure(new SwaggerUiConfig());
            _httpConfig.Routes.MapHttpRoute("swagger_uiswagger/ui/{*assetPath}", "swagger/ui/{*assetPath}", null, null,
                new SwaggerUiHandler(_httpConfig, _config));
        }
    }

    public class SwaggerUiConfig
    {
    }
}
