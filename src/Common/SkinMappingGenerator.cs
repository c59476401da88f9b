/*
 * Builds, for one skin type, stored mappings from the real API paths and field names in a source
 * OpenAPI document to nine-character codes. GenerateAsync walks the document's paths, then each
 * operation's parameters, then the top-level properties of the component schemas. It inserts a
 * ChangePathInfo or ChangeFieldInfo row only when no non-deleted row exists for that type and
 * source name, so codes already stored are never rewritten. Codes come from CodeFor, an
 * HMAC-SHA256 over type, kind tag and name keyed with a configured salt, so reruns give the same
 * codes while the salt is unchanged. When it finishes it tells ISkinMappingProvider to reload.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.Swagger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using BrabeRio.ApiAuthorization.Entities;
using BrabeRio.ApiAuthorization.Interface;
using BrabeRio.Core.DependencyInjection;
using BrabeRio.Log.Manager;

namespace BrabeRio.ApiAuthorization.Common
{
    /// <summary>
    /// 皮肤映射生成器
    /// 读取启动期 Swagger 文档，用 HMAC-SHA256 + "abcdefghijklmnopqrstuvwxyz012345678z9" 混淆
    /// 所有 Path 与 Parameter 名称，持久化到 ChangePathInfo / ChangeFieldInfo 表。
    /// </summary>
    public class SkinMappingGenerator : IScoped
    {
        private readonly ISwaggerProvider _swaggerProvider;
        private readonly IBaseVisionCenterCacheRepository<ChangePathInfoEntity> _pathRepo;
        private readonly IBaseVisionCenterCacheRepository<ChangeFieldInfoEntity> _fieldRepo;
        private readonly ISkinMappingProvider _mappingProvider;
        private readonly IConfiguration _configuration;

        public SkinMappingGenerator(
            ISwaggerProvider swaggerProvider,
            IBaseVisionCenterCacheRepository<ChangePathInfoEntity> pathRepo,
            IBaseVisionCenterCacheRepository<ChangeFieldInfoEntity> fieldRepo,
            ISkinMappingProvider mappingProvider,
            IConfiguration configuration)
        {
            _swaggerProvider = swaggerProvider;
            _pathRepo = pathRepo;
            _fieldRepo = fieldRepo;
            _mappingProvider = mappingProvider;
            _configuration = configuration;
        }

        /// <summary>
        /// 按皮肤类型 type 生成映射。
        ///
        /// 映射数据以【表】为唯一数据源，混淆在启动期由此方法落库，
        /// 运行时由 <see cref="ISkinMappingProvider"/> 直接读表。
        ///
        /// OpenAPI 源按配置 Skin:Default 选择（默认 default），其中存的是【真实名】
        /// （如 /api/v1-0-0/cmsSnsShow）。
        /// </summary>
        public async Task<GenerateResult> GenerateAsync(string type)
        {
            // The document is generated from the source skin named by Skin:Default, not from the
            // target type. Every skin is therefore derived from the same real names.
            string sourceSkin = _configuration.GetValue("Skin:Default", "default");
            Microsoft.OpenApi.Models.OpenApiDocument doc = _swaggerProvider.GetSwagger(sourceSkin);
            var pathAdded = 0; var pathSkipped = 0;
            foreach (System.Collections.Generic.KeyValuePair<string, OpenApiPathItem> p in doc.Paths)
            {
                string srcPath = p.Key;    // OpenAPI 里存的是真实路径
                if (string.IsNullOrWhiteSpace(srcPath)) continue;
                // The coded path is computed before the lookup, even when an existing row leaves
                // it unused.
                string toPath = ObfuscatePath(type, srcPath);

                // Soft-deleted rows are ignored, so a path whose only row has IsDelete set gets a
                // new row inserted.
                ChangePathInfoEntity path = await _pathRepo.GetAsync(x => x.Type == type && x.SourcePath == srcPath && x.IsDelete == false);
                if (path == null)
                {
                    _pathRepo.InsertIgnoreNullValues(new ChangePathInfoEntity
                    {
                        Type = type,
                        SourcePath = srcPath,
                        ToPath = toPath,
                        CreateTime = DateTime.UtcNow,
                        UpdateTime = DateTime.UtcNow
                    });
                    pathAdded++;
                }
                else
                {
                    // 已落库的 ToPath 不再覆盖
                    pathSkipped++;
                }
            }

            // 字段映射：同名字段（如 imei2/userId/password）出现在多个 path/DTO 中，
            // 必须去重，否则唯一键 (Type,SourceField) 冲突（Duplicate entry）。
            var seenFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var fieldAdded = 0; var fieldSkipped = 0;
            foreach (OpenApiPathItem item in doc.Paths.Values)
            {
                foreach (OpenApiOperation op in item.Operations.Values)
                {
                    foreach (OpenApiParameter prm in op.Parameters)
                    {
                        if (string.IsNullOrWhiteSpace(prm.Name)) continue;
                        // 非皮肤 Header 路由开关不参与混淆/脱敏，保持真名可识别
                        if (prm.In == ParameterLocation.Header && SkinHeaderConstants.IsNonSkinHeader(prm.Name)) continue;
                        // The set is case-insensitive, so userId and UserId share one row under
                        // whichever spelling is met first. The same set is reused for schema
                        // properties, so parameter names take precedence. A name skipped here
                        // counts as neither added nor skipped.
                        if (!seenFields.Add(prm.Name)) continue;            // 已由别处生成 → 跳过
                        ChangeFieldInfoEntity field = await _fieldRepo.GetAsync(x => x.Type == type && x.SourceField == prm.Name && x.IsDelete == false);
                        if (field == null)
                        {
                            // Unlike paths, the field code is computed only when a row is missing.
                            string toF = ObfuscateField(type, prm.Name);
                            _fieldRepo.InsertIgnoreNullValues(new ChangeFieldInfoEntity
                            {
                                Type = type,
                                SourceField = prm.Name,
                                ToField = toF,
                                CreateTime = DateTime.UtcNow,
                                UpdateTime = DateTime.UtcNow
                            });
                            fieldAdded++;
                        }
                        else
                        {
                            fieldSkipped++;
                        }
                    }
                }
            }

            // schema 字段也做映射，仅当字段未被 parameters 处理时生成（seenFields 保证幂等）
            if (doc.Components?.Schemas != null)
            {
                foreach (System.Collections.Generic.KeyValuePair<string, OpenApiSchema> reqSchema in doc.Components.Schemas)
                {
                    // Schemas without properties are skipped, and only each component schema's own
                    // property names are read; nested inline objects are not walked.
                    if (reqSchema.Value?.Properties == null) continue;
                    foreach (string propName in reqSchema.Value.Properties.Keys)
                    {
                        if (string.IsNullOrWhiteSpace(propName)) continue;
                        if (!seenFields.Add(propName)) continue;
                        ChangeFieldInfoEntity field = await _fieldRepo.GetAsync(x => x.Type == type && x.SourceField == propName && x.IsDelete == false);
                        if (field == null)
                        {
                            string toF = ObfuscateField(type, propName);
                            _fieldRepo.InsertIgnoreNullValues(new ChangeFieldInfoEntity
                            {
                                Type = type,
                                SourceField = propName,
                                ToField = toF,
                                CreateTime = DateTime.UtcNow,
                                UpdateTime = DateTime.UtcNow
                            });
                            fieldAdded++;
                        }
                        else
                        {
                            fieldSkipped++;
                        }
                    }
                }
            }

            // This refreshes at the end of every call, so the provider reloads once per skin when
            // the startup filter loops over several skins.
            _mappingProvider.RefreshMappings();
            return new GenerateResult { Type = type, PathsAdded = pathAdded, PathsSkipped = pathSkipped, FieldsAdded = fieldAdded, FieldsSkipped = fieldSkipped };
        }

        /// <summary>逐段混淆路径，路由参数段（如 {id}）原样保留</summary>
        private static string ObfuscatePath(string type, string path)
        {
            // Empty segments are dropped, so doubled, leading or trailing slashes vanish, e.g.
            // /api/v1-0-0/{id}/ becomes "/" + code("api") + "/" + code("v1-0-0") + "/{id}", and
            // "/" alone stays "/".
            string[] segs = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            var codedSegments = new System.Collections.Generic.List<string>();
            foreach (string s in segs)
            {
                // Only a segment that both starts with { and ends with } is kept, so a segment
                // like item{id} is coded as a whole.
                if (s.StartsWith("{") && s.EndsWith("}"))
                {
                    codedSegments.Add(s);
                }
                else
                {
                    // The type prefix and the :path: tag make one word code differently per skin,
                    // and differently from a field with the same name.
                    codedSegments.Add(CodeFor(type + ":path:" + s));
                }
            }
            return "/" + string.Join("/", codedSegments);
        }

        private static string ObfuscateField(string type, string field)
        {
            return CodeFor(type + ":field:" + field);
        }

        /// <summary>
        /// HMAC-SHA256 确定性混淆：取哈希前 9 个字节映射到字母数字表，得到 9 位码。
        /// 同一 path/字段 + 同一皮肤类型永远得到同一个码，不会漂移。
        /// 盐优先级：ChangeSkinSalt（独立）→ Md5Key（兜底）→ 内置默认
        /// </summary>
        private static string CodeFor(string key)
        {
            // The salt is read on every call. Changing ChangeSkinSalt or Md5Key changes every code
            // computed afterwards, while rows already stored keep their old codes.
            string salt = BrabeRio.ConfigBase.ConfigurationHelper.GetEnvOrConfig("ChangeSkinSalt") ??
                          BrabeRio.ConfigBase.ConfigurationHelper.GetEnvOrConfig("Md5Key") ??
                          "<change-skin-default-salt>";

            // The table has 37 characters, and each of the first 9 hash bytes (0–255) picks one by
            // modulo, e.g. byte 200 → 200 % 37 = 15 → 'p'. Every code is therefore exactly 9
            // characters drawn from this table.
            const string AlphaNum = "abcdefghijklmnopqrstuvwxyz012345678z9";
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(salt)))
            {
                byte[] h = hmac.ComputeHash(Encoding.UTF8.GetBytes(key));
                var sb = new StringBuilder(9);
                for (var i = 0; i < 9; i++)
                    sb.Append(AlphaNum[h[i] % AlphaNum.Length]);
                return sb.ToString();
            }
        }


    }

    /// <summary>
    /// 皮肤映射生成结果
    /// </summary>
    public class GenerateResult
    {
        /// <summary>
        /// The "skinA" default lasts only until GenerateAsync sets Type to the requested type.
        /// </summary>
        public string Type { get; set; } = "skinA";
        /// <summary> 新增路径映射数 </summary>
        public int PathsAdded { get; set; }
        /// <summary> 已存在路径映射数 </summary>
        public int PathsSkipped { get; set; }
        /// <summary> 新增字段映射数 </summary>
        public int FieldsAdded { get; set; }
        /// <summary> 已存在字段映射数 </summary>
        public int FieldsSkipped { get; set; }
    }
}
