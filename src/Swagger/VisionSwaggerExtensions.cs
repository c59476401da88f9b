/*
 * Public entry point that first checks the host registered Swagger generation with at least one
 * document. It then mounts documentation through SwaggerDocumentationPipeline, using a JSON route
 * template, the "swagger" UI prefix, its own method name as the explicit owner, and one UI
 * endpoint per document.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Swashbuckle.AspNetCore.Swagger;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace BrabeRio.ApiAuthorization.Swagger
{
    /// <summary>
    /// BrabeRio 公共 Swagger 中间件扩展。
    /// </summary>
    public static class VisionSwaggerExtensions
    {
        /// <summary>挂载公用 Swagger 文档端点。</summary>
        public static IApplicationBuilder UseVisionSwagger(this IApplicationBuilder app)
        {
            ArgumentNullException.ThrowIfNull(app);

            if (app.ApplicationServices.GetService<ISwaggerProvider>() == null)
            {
                throw new InvalidOperationException("UseVisionSwagger 需要宿主先注册 AddSwaggerGen 服务。");
            }

            var generatorOptions = app.ApplicationServices.GetService<IOptions<SwaggerGeneratorOptions>>();
            // ToArray takes the document names once, here, and the UI delegate lists exactly these
            // names.
            string[]? documents = generatorOptions?.Value.SwaggerDocs.Keys.ToArray();
            if (documents == null || documents.Length == 0)
            {
                throw new InvalidOperationException("UseVisionSwagger 需要宿主至少注册一个 SwaggerDoc 文档名称。");
            }

            // Because the owner is fixed, a second UseVisionSwagger call on the same builder
            // mounts nothing new instead of throwing.
            return SwaggerDocumentationPipeline.Mount(
                app,
                "swagger/{documentName}/swagger.json",
                "swagger",
                nameof(UseVisionSwagger),
                true,
                ui =>
                {
                    foreach (string document in documents)
                    {
                        // Each URL is the JSON route template with documentName filled in, so a
                        // document "v1" gives "/swagger/v1/swagger.json".
                        ui.SwaggerEndpoint("/swagger/" + document + "/swagger.json", document);
                    }
                });
        }
    }
}
