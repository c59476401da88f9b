using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace BrabeRio.ApiAuthorization.Filter
{
    /// <summary>
    /// Replaces the whole parameter list, so every route, query and body parameter collected
    /// earlier is lost from that operation's document.
    /// </summary>
    public class HttpHeaderFilter : IOperationFilter
    {
        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            operation.Parameters = new List<OpenApiParameter>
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
