/*
 * A Swashbuckle operation filter that adds an optional string Authorization header, described as
 * the access token, to every documented operation. It creates the parameter list first when the
 * operation has none.
 */
using System.Collections.Generic;
using System.Net;
using System.Web;
using System.Web.Http.Description;
using Swashbuckle.Swagger;

namespace Gateway.Filters
{
    public class AddAuthorizationHeaderParameterOperationFilter : IOperationFilter
    {
        public void Apply(Operation operation, SchemaRegistry schemaRegistry, ApiDescription apiDescription)
        {
            if (operation.parameters == null)
                operation.parameters = new List<Parameter>();

            operation.parameters.Add(new Parameter() {
                name = "Authorization",
                @in = "header",
                description = "access token",
                required = false,
                type = "string"
            });
        }
    }
}
