/*
 * Rewrites a generated Swagger document so it shows a skin's names instead of the real ones,
 * taking the skin from the document name. Each path is mapped through
 * ISkinMappingProvider.MapPathToSkin. Each operation is copied with its parameters renamed by
 * MapFieldToSkin, except the header parameters that SkinHeaderConstants marks as non-skin. Every
 * property of every component schema is renamed the same way. Paths and operations are rebuilt as
 * new objects, but schemas are changed in place, so later readers of the document see the renamed
 * properties.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi.Models;
using BrabeRio.ApiAuthorization.Common;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace BrabeRio.ApiAuthorization.Filter;

public class SkinDocumentFilter : IDocumentFilter
{
    private readonly IServiceProvider _serviceProvider;

    public SkinDocumentFilter(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public void Apply(OpenApiDocument swaggerDoc, DocumentFilterContext context)
    {
        var skin = context.DocumentName;
        // A document with a blank name is left untouched.
        if (string.IsNullOrWhiteSpace(skin))
        {
            return;
        }

        // The mapping provider is resolved from a fresh scope on each call, because the filter
        // holds only the provider passed to its constructor.
        using var scope = _serviceProvider.CreateScope();
        var provider = scope.ServiceProvider.GetRequiredService<ISkinMappingProvider>();

        var newPaths = new OpenApiPaths();
        foreach (var path in swaggerDoc.Paths)
        {
            // A null mapping keeps the original path.
            var mappedPath = provider.MapPathToSkin(skin, path.Key) ?? path.Key;
            var realPathItem = new OpenApiPathItem
            {
                Description = path.Value.Description,
                Summary = path.Value.Summary,
                Extensions = path.Value.Extensions
            };

            foreach (var op in path.Value.Operations)
            {
                // This is a shallow copy: responses, request body, tags and the remaining fields
                // still point at the original objects, and only the parameter list is new.
                var opCopy = new OpenApiOperation
                {
                    Summary = op.Value.Summary,
                    Description = op.Value.Description,
                    OperationId = op.Value.OperationId,
                    Tags = op.Value.Tags,
                    Deprecated = op.Value.Deprecated,
                    Callbacks = op.Value.Callbacks,
                    Responses = op.Value.Responses,
                    RequestBody = op.Value.RequestBody,
                    Extensions = op.Value.Extensions,
                    Security = op.Value.Security
                };

                // An operation with no parameter list keeps null on the copy.
                if (op.Value.Parameters != null)
                {
                    opCopy.Parameters = new List<OpenApiParameter>();
                    foreach (var param in op.Value.Parameters)
                    {
                        // 不参与换皮的 Header 参数保持原名，其余参数按皮肤改名
                        var newParamName = param.In == ParameterLocation.Header && SkinHeaderConstants.IsNonSkinHeader(param.Name)
                            ? param.Name
                            : provider.MapFieldToSkin(skin, param.Name);

                        // Only the name changes; every other parameter field is reused from the
                        // original.
                        var newParam = new OpenApiParameter
                        {
                            Name = newParamName,
                            In = param.In,
                            Required = param.Required,
                            Description = param.Description,
                            Schema = param.Schema,
                            Style = param.Style,
                            Example = param.Example,
                            Examples = param.Examples,
                            AllowEmptyValue = param.AllowEmptyValue,
                            AllowReserved = param.AllowReserved,
                            Deprecated = param.Deprecated,
                            Extensions = param.Extensions,
                            Reference = param.Reference
                        };
                        opCopy.Parameters.Add(newParam);
                    }
                }

                realPathItem.Operations[op.Key] = opCopy;
            }

            // If two real paths map to the same skin path, the one enumerated later replaces the
            // earlier one.
            newPaths[mappedPath] = realPathItem;
        }

        swaggerDoc.Paths = newPaths;

        if (swaggerDoc.Components?.Schemas != null)
        {
            foreach (var schema in swaggerDoc.Components.Schemas)
            {
                var realSchema = schema.Value;
                if (realSchema?.Properties != null)
                {
                    var newProperties = new Dictionary<string, OpenApiSchema>();
                    foreach (var prop in realSchema.Properties)
                    {
                        var skinKey = provider.MapFieldToSkin(skin, prop.Key);
                        // Properties whose skin names collide keep the last value written, and the
                        // renamed dictionary replaces the original on the shared schema object.
                        newProperties[skinKey] = prop.Value;
                    }

                    realSchema.Properties = newProperties;
                }
            }
        }
    }
}
