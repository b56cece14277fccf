// Stand-in for Swashbuckle.Core's SwaggerDocsHandler, SwaggerGenerator and SwaggerUiHandler (not served here): the
// Swagger 2.0 document built from Web API's ApiExplorer (a path per route, an operation per method, parameters from
// the route, query and body, summaries from the XML comments), then the operation and document filters. The UI is
// a plain HTML list of the operations, not the swagger-ui application.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using System.Xml.Linq;
using Newtonsoft.Json;
using Swashbuckle.Swagger;

namespace Swashbuckle.Application
{
    public class SwaggerDocsHandler : HttpMessageHandler
    {
        private readonly HttpConfiguration _httpConfig;
        private readonly SwaggerDocsConfig _config;

        public SwaggerDocsHandler(HttpConfiguration httpConfig, SwaggerDocsConfig config)
        {
            _httpConfig = httpConfig;
            _config = config;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (!Equals(request.GetRouteData().Values["apiVersion"], _config.Info.version))
            {
                return Task.FromResult(request.CreateResponse(HttpStatusCode.NotFound));
            }

            var json = JsonConvert.SerializeObject(Generate(request),
                new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            return Task.FromResult(new HttpResponseMessage { Content = new StringContent(json, Encoding.UTF8, "application/json") });
        }

        protected SwaggerDocument Generate(HttpRequestMessage request)
        {
            var httpConfig = _httpConfig;
            var config = _config;
            var apiExplorer = httpConfig.Services.GetApiExplorer();
            var registry = new SchemaRegistry();
            var comments = config.XmlCommentsPaths.Select(p => { using (var file = System.IO.File.OpenRead(p)) return XDocument.Load(file); }).SelectMany(d => d.Descendants("member"))
                .GroupBy(m => (string)m.Attribute("name")).ToDictionary(g => g.Key, g => g.First());
            var document = new SwaggerDocument
            {
                info = config.Info,
                host = request.RequestUri.Authority,
                basePath = request.GetRequestContext().VirtualPathRoot,
                schemes = new List<string> { request.RequestUri.Scheme },
                paths = new SortedDictionary<string, PathItem>(),
                definitions = registry.Definitions
            };

            foreach (var description in apiExplorer.ApiDescriptions)
            {
                var path = "/" + description.RelativePath.Split('?')[0];
                if (!document.paths.TryGetValue(path, out var pathItem))
                {
                    document.paths[path] = pathItem = new PathItem();
                }

                var operation = CreateOperation(description, registry, comments);
                foreach (var filter in config.OperationFilters)
                {
                    filter.Apply(operation, registry, description);
                }

                // A second action with the same path and method replaces the first here, where
                // Swashbuckle refuses such conflicts unless told how to resolve them.
                switch (description.HttpMethod.Method.ToLowerInvariant())
                {
                    case "get": pathItem.get = operation; break;
                    case "put": pathItem.put = operation; break;
                    case "post": pathItem.post = operation; break;
                    case "delete": pathItem.delete = operation; break;
                    case "options": pathItem.options = operation; break;
                    case "head": pathItem.head = operation; break;
                    case "patch": pathItem.patch = operation; break;
                }
            }

            foreach (var filter in config.DocumentFilters)
            {
                filter.Apply(document, registry, apiExplorer);
            }

            return document;
        }

        private static Operation CreateOperation(ApiDescription description, SchemaRegistry registry, IDictionary<string, XElement> comments)
        {
            var action = description.ActionDescriptor;
            var controller = action.ControllerDescriptor;
            var method = (action as System.Web.Http.Controllers.ReflectedHttpActionDescriptor)?.MethodInfo;
            // Any overload's comments can be picked, since only the name before the parameter list
            // is compared, where Swashbuckle matches the full signature.
            var key = method == null ? null : comments.Keys.FirstOrDefault(k => k == $"M:{method.DeclaringType.FullName}.{method.Name}"
                || k.StartsWith($"M:{method.DeclaringType.FullName}.{method.Name}(", StringComparison.Ordinal));
            var member = key == null ? null : comments[key];
            var operation = new Operation
            {
                tags = new List<string> { controller.ControllerName },
                summary = Text(member?.Element("summary")),
                operationId = controller.ControllerName + "_" + action.ActionName,
                parameters = new List<Parameter>(),
                produces = description.SupportedResponseFormatters.SelectMany(f => f.SupportedMediaTypes).Select(m => m.MediaType).Distinct().ToList()
            };

            foreach (var parameter in description.ParameterDescriptions)
            {
                var type = parameter.ParameterDescriptor?.ParameterType;
                var comment = Text(member?.Elements("param").FirstOrDefault(p => (string)p.Attribute("name") == parameter.Name));
                if (parameter.Source == ApiParameterSource.FromBody)
                {
                    operation.consumes = description.SupportedRequestBodyFormatters.SelectMany(f => f.SupportedMediaTypes).Select(m => m.MediaType).Distinct().ToList();
                    operation.parameters.Add(new Parameter { name = parameter.Name, @in = "body", description = comment, required = true, schema = registry.GetOrRegister(type) });
                }
                else if (parameter.Source == ApiParameterSource.FromUri && type != null)
                {
                    var inPath = description.RelativePath.Split('?')[0].Contains("{" + parameter.Name);
                    var schema = registry.GetOrRegister(type);
                    operation.parameters.Add(new Parameter
                    {
                        name = parameter.Name, @in = inPath ? "path" : "query", description = comment,
                        required = inPath || !parameter.ParameterDescriptor.IsOptional, type = schema.@ref == null ? schema.type : "string",
                        format = schema.format, items = schema.items
                    });
                }
            }

            var responseType = description.ResponseDescription.ResponseType ?? description.ResponseDescription.DeclaredType;
            var schemaOfResponse = responseType == null || typeof(IHttpActionResult).IsAssignableFrom(responseType) || responseType == typeof(HttpResponseMessage)
                ? null : registry.GetOrRegister(responseType);
            // Every operation gets a 200 response here, even with no response type, where
            // Swashbuckle gives 204 No Content when it finds no response type.
            operation.responses = new Dictionary<string, Response> { ["200"] = new Response { description = "OK", schema = schemaOfResponse } };
            return operation;
        }

        private static string Text(XElement comment) => comment == null ? null : Regex.Replace(comment.Value, @"\s+", " ").Trim();
    }

    public class SwaggerUiHandler : SwaggerDocsHandler
    {
        public SwaggerUiHandler(HttpConfiguration httpConfig, SwaggerDocsConfig config) : base(httpConfig, config)
        {
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var document = Generate(request);
            var html = new StringBuilder($"<!DOCTYPE html><html><head><title>{WebUtility.HtmlEncode(document.info.title)}</title></head><body>")
                .Append($"<h1>{WebUtility.HtmlEncode(document.info.title)} {WebUtility.HtmlEncode(document.info.version)}</h1>")
                .Append($"<p><a href=\"../docs/{WebUtility.HtmlEncode(document.info.version)}\">Swagger 2.0 document</a></p><ul>");
            foreach (var path in document.paths)
            {
                foreach (var (method, operation) in new[] { ("GET", path.Value.get), ("PUT", path.Value.put), ("POST", path.Value.post),
                    ("DELETE", path.Value.delete), ("OPTIONS", path.Value.options), ("HEAD", path.Value.head), ("PATCH", path.Value.patch) })
                {
                    if (operation != null)
                    {
                        html.Append($"<li><b>{method}</b> {WebUtility.HtmlEncode(path.Key)} {WebUtility.HtmlEncode(operation.summary)}</li>");
                    }
                }
            }

            return Task.FromResult(new HttpResponseMessage { Content = new StringContent(html.Append("</ul></body></html>").ToString(), Encoding.UTF8, "text/html") });
        }
    }
}
