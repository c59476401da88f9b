/*
 * Runs once at host start-up to generate mappings for the configured skins and then load them into
 * the mapping provider's cache. StartAsync works synchronously inside its own DI scope, blocking
 * on each generator call, and returns an already completed task once all work is done. Generation
 * failures are swallowed, but the refresh and the optional init signal in the finally block run
 * regardless, so anything waiting on the signal is released even when warm-up fails.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace BrabeRio.ApiAuthorization.Common
{
    /// <summary>
    /// 应用预热：在 Host 启动时对配置中声明的 swagger skins 进行数据库映射初始化。
    /// </summary>
    public class SkinMappingWarmupHostedService : IHostedService
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly IConfiguration _configuration;

        public SkinMappingWarmupHostedService(IServiceProvider serviceProvider, IConfiguration configuration)
        {
            _serviceProvider = serviceProvider;
            _configuration = configuration;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // The generator and provider are resolved from this scope, which is disposed when
            // StartAsync returns.
            using var scope = _serviceProvider.CreateScope();
            var generator = scope.ServiceProvider.GetRequiredService<SkinMappingGenerator>();
            var provider = scope.ServiceProvider.GetRequiredService<ISkinMappingProvider>();
            // GetService rather than GetRequiredService: the signal is optional and is skipped
            // when not registered.
            var initSignal = scope.ServiceProvider.GetService<ISkinMappingInitSignal>();

            // 读取配置中的 swagger skins 列表，例如 Skin:SwaggerSkins:0 = "full" 等
            var swaggerSkins = _configuration.GetSection("Skin:SwaggerSkins").GetChildren()
                                           .Select(c => c.Value)
                                           .Where(v => !string.IsNullOrWhiteSpace(v))
                                           .Distinct(StringComparer.OrdinalIgnoreCase)
                                           ?.ToArray()
                     ?? Array.Empty<string>();

            // 跳过 default swagger
            var targetSkins = swaggerSkins
                .Where(s => !string.Equals(s, "default", StringComparison.OrdinalIgnoreCase))
                .ToArray();

            // 如果没有配置列表，则默认使用 skinA
            if (targetSkins.Length == 0)
            {
                // Example: entries "full", "FULL" and "default" reduce to just "full" after the
                // case-insensitive Distinct and the default filter; skinA is used only when
                // nothing remains.
                targetSkins = new[] { "skinA" };
            }

            try
            {
                // 触发生成写库
                foreach (var skin in targetSkins)
                {
                    // The loop sits inside a single try, so an exception from one skin skips all
                    // skins after it in the list.
                    generator.GenerateAsync(skin).GetAwaiter().GetResult();
                }
            }
            catch
            {
                // 启动预热为可选，异常不阻止服务启动
            }
            finally
            {
                // 刷新内存缓存（按 skin 分组）
                try { provider.RefreshMappings(); } catch { }
                // 标记预热完成
                try { if (initSignal != null) initSignal.MarkCompleted(); } catch { }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Nothing is started that needs stopping, since all work finishes inside StartAsync.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
