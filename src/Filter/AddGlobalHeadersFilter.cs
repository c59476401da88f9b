/*
 * Adds two optional string headers, EncryptionVersion and EncryptionIgnore, to every Swagger
 * operation, so they can be filled in from the generated UI.
 */
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace BrabeRio.ApiAuthorization.Filter
{
    public class AddGlobalHeadersFilter : IOperationFilter
    {
        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            // An operation without parameters can arrive with a null list, and the list must exist
            // before Add is called.
            if (operation.Parameters == null)
            {
                operation.Parameters = new List<OpenApiParameter>();
            }

            // Appended after any parameters already present; Required false lets the UI send
            // requests without them.
            operation.Parameters.Add(new OpenApiParameter
            {
                Name = "EncryptionVersion",
                In = ParameterLocation.Header,
                Required = false,
                Schema = new OpenApiSchema { Type = "string" },
                Description = "EncryptionVersion"
            });

            operation.Parameters.Add(new OpenApiParameter
            {
                Name = "EncryptionIgnore",
                In = ParameterLocation.Header,
                Required = false,
                Schema = new OpenApiSchema { Type = "string" },
                Description = "EncryptionIgnore"
            });
        }
    }
}
