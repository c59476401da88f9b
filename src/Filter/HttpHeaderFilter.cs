using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace BrabeRio.ApiAuthorization.Filter
{
    /// <summary>
    /// Adds the optional EncryptionVersion header after the parameters collected earlier.
    /// </summary>
    public class HttpHeaderFilter : IOperationFilter
    {
        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            operation.Parameters = new List<OpenApiParameter>(operation.Parameters ?? Enumerable.Empty<OpenApiParameter>())
            {
                new OpenApiParameter
                {
                    Name = "EncryptionVersion",
                    Description = "EncryptionVersion",
                    In = ParameterLocation.Header,
                    Required = false
                }
            };
        }
    }
}
