/*
 * A Swashbuckle document filter that adds a POST /token operation, tagged Auth, to the generated
 * Swagger document so the token endpoint is listed with the controller actions. The operation
 * takes form-encoded fields: grant_type, which is required, and optional username and password.
 */
using Swashbuckle.Swagger;
using System.Collections.Generic;
using System.Web.Http.Description;

namespace Gateway.Filters
{
    public class AuthTokenOperation : IDocumentFilter
    {
        public void Apply(SwaggerDocument swaggerDoc, SchemaRegistry schemaRegistry, IApiExplorer apiExplorer)
        {
            // paths is a dictionary, so Add throws if the document already contains a /token path.
            swaggerDoc.paths.Add("/token", new PathItem{ post = new Operation() { tags = new List<string> { "Auth" }, consumes = new List<string>() { "application/x-www-form-urlencoded"},
                 parameters = new List<Parameter>()
                 {
                     new Parameter()
                     {
                         type = "string", name = "grant_type",
                         required = true,
                         @in = "formData"
                     },
                     new Parameter()
                     {
                         type = "string", name = "username",
                         required = false,
                         @in = "formData"
                     },
                     new Parameter()
                     {
                         type = "string", name = "password",
                         required = false,
                         @in = "formData"
                     }
                 }
            } });
        }
    }
}
