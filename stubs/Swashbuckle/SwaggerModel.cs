// Stand-in for Swashbuckle.Core's Swagger 2.0 object model (Swashbuckle.Swagger; not served here): the document,
// its paths, operations, parameters and schemas as the filters set them, and the filter interfaces.
using System.Collections.Generic;
using System.Web.Http.Description;
using Newtonsoft.Json;

namespace Swashbuckle.Swagger
{
    public interface IOperationFilter
    {
        void Apply(Operation operation, SchemaRegistry schemaRegistry, ApiDescription apiDescription);
    }

    public interface IDocumentFilter
    {
        void Apply(SwaggerDocument swaggerDoc, SchemaRegistry schemaRegistry, IApiExplorer apiExplorer);
    }

    public class SwaggerDocument
    {
        public string swagger = "2.0";
        public Info info;
        public string host;
        public string basePath;
        public IList<string> schemes;
        public IDictionary<string, PathItem> paths;
        public IDictionary<string, Schema> definitions;
    }

    public class Info
    {
        public string version;
        public string title;
    }

    public class PathItem
    {
        public Operation get;
        public Operation put;
        public Operation post;
        public Operation delete;
        public Operation options;
        public Operation head;
        public Operation patch;
    }

    public class Operation
    {
        public IList<string> tags;
        public string summary;
        public string operationId;
        public IList<string> consumes;
        public IList<string> produces;
        public IList<Parameter> parameters;
        public IDictionary<string, Response> responses;
    }

    public class Parameter
    {
        public string name;
        public string @in;
        public string description;
        public bool? required;
        public Schema schema;
        public string type;
        public string format;
        public Schema items;
    }

    public class Response
    {
        public string description;
        public Schema schema;
    }

    /// <summary>
    /// Only these five members exist in this stub; Swashbuckle's Schema also carries fields such as
    /// required, enum and description, which filters here cannot set.
    /// </summary>
    public class Schema
    {
        [JsonProperty("$ref")]
        public string @ref;
        public string type;
        public string format;
        public Schema items;
        public IDictionary<string, Schema> properties;
    }
}
