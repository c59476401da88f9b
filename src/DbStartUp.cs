/*
 * Registers the web API's services and exposes its Swagger documentation according to the
 * environment. ConfigureServices builds one OpenAPI document per version name gathered from
 * configuration, attaches XML comments and a Bearer security scheme, and adds controllers with
 * global exception and action-log filters. It also registers three MySQL EF Core contexts with
 * their locators, a hash shard strategy and open-generic repositories. Configure always mounts the
 * Swagger JSON and UI in Development and Staging. In other environments it mounts them only when
 * EnableSwaggerInProduction converts to true.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Configuration;
using BrabeRio.ApiAuthorization.Filter;
using BrabeRio.ApiAuthorization.DbContext;
using BrabeRio.ApiAuthorization.DbContextLocator;
using BrabeRio.ApiAuthorization.Interface;
using BrabeRio.ApiAuthorization.Repositories;
using BrabeRio.ApiAuthorization.Swagger;
using BrabeRio.ConfigBase;
using BrabeRio.Core.AppStartup;
using BrabeRio.Core.Extensions;
using BrabeRio.Extend;
using BrabeRio.CSDataBase;

namespace BrabeRio.ApiAuthorization
{
    public class DbStartUp : AppStartup
    {
        public override void ConfigureServices(IServiceCollection services)
        {
            services.AddSwaggerGen(option =>
            {
                // This is read inside the callback, which runs when the Swagger options are built
                // rather than at registration. When no configuration is available, only the v1
                // document exists.
                var configuration = Core.ServiceLocator.App.Configuration;
                // The set is case-insensitive, so a configured "V1" or a repeated skin name merges
                // with an existing entry instead of producing a duplicate document.
                var swaggerVersions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    "v1"
                };

                if (configuration != null)
                {
                    var defaultVersion = configuration.GetValue<string>("Skin:Default");
                    if (!string.IsNullOrWhiteSpace(defaultVersion))
                    {
                        swaggerVersions.Add(defaultVersion);
                    }

                    // Each non-blank child value under Skin:SwaggerSkins becomes another document
                    // name. For example, a Default of "v2" plus skins "v2" and "mobile" gives
                    // documents v1, v2 and mobile.
                    var configuredVersions = configuration.GetSection("Skin:SwaggerSkins")
                        .GetChildren()
                        .Select(c => c.Value)
                        .Where(v => !string.IsNullOrWhiteSpace(v));
                    foreach (var version in configuredVersions)
                    {
                        swaggerVersions.Add(version!);
                    }
                }

                // Each name becomes its own OpenAPI document, fetched through the JSON route
                // template given in Configure.
                foreach (var version in swaggerVersions)
                {
                    option.SwaggerDoc(version, new OpenApiInfo
                    {
                        Title = "BrabeRio API",
                        Version = version,
                        Description = "BrabeRio 企业级应用开发框架 API 文档"
                    });
                }

                // 添加全局请求头过滤器（同时为每个接口添加全局请求头参数）
                option.OperationFilter<AddGlobalHeadersFilter>();
                option.DocumentFilter<SkinDocumentFilter>();
                
                // 动态加载 BrabeRio 程序集的 XML 文档注释
                // 搜索运行目录下所有以 Vision 开头的 XML 文件
                foreach (var xmlFile in Directory.EnumerateFiles(AppContext.BaseDirectory, "*.xml", SearchOption.TopDirectoryOnly)
                    .Where(f => Path.GetFileName(f).StartsWith("Vision", StringComparison.OrdinalIgnoreCase)))
                {
                    // Passing true also pulls controller-level summaries from the same file.
                    option.IncludeXmlComments(xmlFile, true);
                }
                
                // 内联枚举类型定义
                option.UseInlineDefinitionsForEnums();
                
                // 自定义 SchemaId 生成策略（使用类型的完整名称）
                option.CustomSchemaIds(type => type.FullName);

                // 映射鉴权配置到 Swagger

                // e.g. Adding a new key and value
                option.AddSecurityDefinition("Bearer",
                        new OpenApiSecurityScheme
                        {
                            Description = "JWT Authorization header using the Bearer scheme. Example: \"Authorization: Bearer {token}\"",
                            Name = "Authorization",
                            In = ParameterLocation.Header,
                            Type = SecuritySchemeType.ApiKey,
                            Scheme ="Bearer"
                        });
                // The reference Id must equal the name given to AddSecurityDefinition above. The
                // empty scope array attaches the Bearer header requirement to every operation in
                // every document.
                option.AddSecurityRequirement(new OpenApiSecurityRequirement
                {
                    {
                        new OpenApiSecurityScheme
                        {
                            Reference = new OpenApiReference { Type = ReferenceType.SecurityScheme, Id = "Bearer" }

                        },
                        new string[] { }
                    }
                });
            });
            services.AddBrabeRioCors();
            services.AddControllers();
            services.AddEndpointsApiExplorer();
            services.AddHttpContextAccessor();

            // Both filters are added by type, so MVC creates them with constructor arguments taken
            // from the container. JSON input and output go through Newtonsoft.Json instead of
            // System.Text.Json.
            services.AddControllersWithViews(options =>
                {
                    options.Filters.Add(typeof(GlobalExceptionFilter));
                    options.Filters.Add(typeof(ActionLogFilter));
                })
                .AddNewtonsoftJson();
            
            // The connection string is looked up twice: once for the provider and once for
            // ServerVersion.AutoDetect. AutoDetect opens a connection to read the server version,
            // so the database must be reachable when these options are first built. The context
            // and its options are both scoped.
            services.AddDbContext<VisionUserContext>(options =>
                options.UseMySql(ConfigurationHelper.GetConnectionString(ServiceConstString.AppDBName, ServiceConstString.DBCenterKey,"0"), ServerVersion.AutoDetect(ConfigurationHelper.GetConnectionString(ServiceConstString.AppDBName, ServiceConstString.DBCenterKey, "0"))),ServiceLifetime.Scoped, ServiceLifetime.Scoped);
            
            
            services.AddDbContext<VisionUserContext>(options =>
                options.UseMySql(ConfigurationHelper.GetConnectionString(ServiceConstString.AppDBName, ServiceConstString.DBCenterKey,"0"), ServerVersion.AutoDetect(ConfigurationHelper.GetConnectionString(ServiceConstString.AppDBName, ServiceConstString.DBCenterKey, "0"))),ServiceLifetime.Scoped, ServiceLifetime.Scoped);
            
            // Pairs the context with its locator type. The two contexts below follow the same
            // pattern, and the last one uses the AI database name and key.
            services.RegisterDbContext<VisionUserContext,VisionUserContextLocator>();
            
            services.AddDbContext<VisionCenterContext>(options =>
                options.UseMySql(ConfigurationHelper.GetConnectionString(ServiceConstString.VisionCenterDbName, ServiceConstString.DBCenterKey,"0"), ServerVersion.AutoDetect(ConfigurationHelper.GetConnectionString(ServiceConstString.VisionCenterDbName, ServiceConstString.DBCenterKey, "0"))),ServiceLifetime.Scoped, ServiceLifetime.Scoped);
            
            services.RegisterDbContext<VisionCenterContext,VisionCenterDbContextLocator>();

            services.AddDbContext<AIVisionMainDbContext>(options =>
                options.UseMySql(ConfigurationHelper.GetConnectionString(ServiceConstString.AIDbName, ServiceConstString.AIDbKey,"0"), ServerVersion.AutoDetect(ConfigurationHelper.GetConnectionString(ServiceConstString.AIDbName, ServiceConstString.AIDbKey, "0"))),ServiceLifetime.Scoped, ServiceLifetime.Scoped);

            services.RegisterDbContext<AIVisionMainDbContext,AIVisionMainDbContextLocator>();
            
            //注册分表服务
            services.AddScoped<IShardStrategy, HashShardStrategy>();
            
            //注册仓储

            services.AddScoped(typeof(IBaseVelvoLorMainRepository<>),typeof(BaseVelvoLorMainRepository<>));
            // Open-generic registration: for any entity type T, the closed interface resolves to
            // the closed implementation, one instance per request scope.
            services.AddScoped(typeof(IBaseVisionCenterCacheRepository<>),typeof(BaseVisionCenterCacheRepository<>));
            services.AddScoped(typeof(IBaseVisionAdCacheRepository<>),typeof(BaseVisionUserRepository<>));
        }

        /// <summary>
        /// Only Swagger is mounted here. When neither branch applies, the method returns without
        /// adding anything to the pipeline.
        /// </summary>
        public override void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            #region Swagger UI

            //开发环境永久启用 Swagger 并增强配置
            if (env.IsDevelopment() || env.IsStaging())
            {
                SwaggerDocumentationPipeline.Mount(app, jsonRoute: "api-docs/{documentName}/swagger.json", uiPrefix: "api-docs", owner: nameof(DbStartUp), explicitEntry: false, configureUi: c =>
                {
                    c.SwaggerEndpoint("/api-docs/v1/swagger.json", "BrabeRio API v1");
                    
                    // 开发环境增强配置
                    // 设置文档标题
                    c.DocumentTitle = "BrabeRio API Documentation";
                    
                    // 显示请求持续时间
                    c.DisplayRequestDuration();
                    
                    // 默认启用 Try it out
                    c.EnableTryItOutByDefault();
                    
                    // 启用深度链接
                    c.EnableDeepLinking();
                    
                    // 启用过滤
                    c.EnableFilter();
                    
                    // 显示扩展信息
                    c.ShowExtensions();
                    
                    // 配置验证器URL（使用官方验证器）
                    c.EnableValidator("https://online.swagger.io/validator");
                    
                    // 注入自定义样式
                    c.InjectStylesheet("/swagger-ui/custom.css");
                });
                return;
            }

            // 生产环境根据配置决定是否启用（默认关闭）
            var configuration = app.ApplicationServices.GetService<Microsoft.Extensions.Configuration.IConfiguration>()
                                 ?? Core.ServiceLocator.App.Configuration;
            // Configuration falls back to the service locator's instance when the container has
            // none. The flag is read through SwaggerAuthConfiguration.
            var enableProdValue = SwaggerAuthConfiguration.GetValue("EnableSwaggerInProduction", configuration);
            // A missing value keeps Swagger off. A present value mounts it only when it converts
            // to true.
            if (enableProdValue != null && enableProdValue.ConvertToBoolean())
            {
                // Here the JSON route moves under swagger/ while the UI keeps the api-docs prefix,
                // so the UI endpoint below points at the swagger/ path.
                SwaggerDocumentationPipeline.Mount(app, jsonRoute: "swagger/{documentName}/swagger.json", uiPrefix: "api-docs", owner: nameof(DbStartUp), explicitEntry: false, configureUi: c =>
                {
                    c.SwaggerEndpoint("/swagger/v1/swagger.json", "BrabeRio API v1");
                });
                return;
            }
            #endregion
        }
    }
}
