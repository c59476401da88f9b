/*
 * Keeps in-memory tables that translate real API paths and field names to per-skin names and back,
 * loaded from the change-mapping repository and, when ChangeMapping:DbOnly is false, from an
 * optional mappings.json. The tables are static, so one RefreshMappings call updates what every
 * scoped instance reads, and lookups made before the first refresh find nothing. RefreshMappings
 * fills fresh dictionaries and swaps the static references at the end, so a lookup never sees a
 * half-filled table. Path lookups return null on a miss; field lookups return the input name
 * unchanged.
 */
using BrabeRio.Core.DependencyInjection;
using BrabeRio.ApiAuthorization.Repositories;
using BrabeRio.ApiAuthorization.Entities;
using Microsoft.Extensions.Configuration;
using System.Collections.Concurrent;

namespace BrabeRio.ApiAuthorization.Common
{
    /// <summary>
    /// 从数据库读取 SkinPath 映射的 Provider，实现 ISkinMappingProvider。
    /// </summary>
    public class SkinMappingProvider : ISkinMappingProvider, IScoped
    {
        /// <summary>
        /// The outer key is the skin (entity Type, with null stored as empty) and uses the default
        /// case-sensitive comparer, while the inner source-to-target dictionaries ignore case, so
        /// "SkinA" does not find entries grouped under "skinA".
        /// </summary>
        private static ConcurrentDictionary<string, Dictionary<string, string>> _pathMap = new ConcurrentDictionary<string, Dictionary<string, string>>();
        private static ConcurrentDictionary<string, Dictionary<string, string>> _fieldMap = new ConcurrentDictionary<string, Dictionary<string, string>>();
        // 额外索引：ToPath -> SourcePath（全局反向索引）
        private static ConcurrentDictionary<string, string> _toPathReverse = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // 额外索引：ToPath -> Type（可用于按 ToPath 反查 skin）
        private static ConcurrentDictionary<string, string> _toPathTypeIndex = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly IChangeMappingRepository _repo;
        private readonly bool _dbOnly;

        public SkinMappingProvider(IChangeMappingRepository repo, IConfiguration configuration)
        {
            _repo = repo;
            // Defaults to true when the key is missing, so the JSON file is read only when the
            // setting is explicitly false.
            _dbOnly = configuration.GetValue<bool>("ChangeMapping:DbOnly", true);
        }

        /// <summary>
        /// 从数据库读取映射并刷新缓存（按 skin 分组）。
        /// </summary>
        public void RefreshMappings()
        {
            IEnumerable<ChangePathInfoEntity> paths;
            try
            {
                // Blocks on the async call because RefreshMappings is synchronous; a failed read
                // keeps the previous maps until the next successful refresh.
                paths = _repo.GetAllPathsAsync().GetAwaiter().GetResult();
            }
            catch
            {
                return;
            }

            IEnumerable<ChangeFieldInfoEntity> fields;
            try
            {
                // Same as paths: a failed read keeps the previous maps.
                fields = _repo.GetAllFieldsAsync().GetAwaiter().GetResult();
            }
            catch
            {
                return;
            }
            // 如果配置允许，合并 AppContext.BaseDirectory/MappingDic/mappings.json 中的映射
            if (!_dbOnly)
            {
                try
                {
                    // The file is looked up beside the application binaries, not in the working
                    // directory; a missing file is simply skipped.
                    var jsonPath = Path.Combine(AppContext.BaseDirectory, "MappingDic", "mappings.json");
                    if (File.Exists(jsonPath))
                    {
                        using var fs = File.OpenRead(jsonPath);
                        var seed = System.Text.Json.JsonSerializer.Deserialize<SkinMappingSeed>(fs, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        if (seed != null)
                        {
                            if (seed.Paths?.Count > 0)
                            {
                                // Seed rows come after database rows, so for a duplicate
                                // SourcePath within one skin the file's ToPath overwrites the
                                // database one (the indexer keeps the last), while in the reverse
                                // indexes the database row wins (TryAdd keeps the first).
                                paths = paths.Concat(seed.Paths);
                            }
                            if (seed.Fields?.Count > 0)
                            {
                                fields = fields.Concat(seed.Fields);
                            }
                        }
                    }
                }
                catch
                {
                    // ignore file read errors
                }
            }

            var newPathMap = new ConcurrentDictionary<string, Dictionary<string, string>>();
            var newFieldMap = new ConcurrentDictionary<string, Dictionary<string, string>>();
            var newToPathReverse = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var newToPathTypeIndex = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            var grouped = paths.GroupBy(p => p.Type ?? string.Empty);
            foreach (var g in grouped)
            {
                var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in g)
                {
                    // Rows with a blank source or target are dropped entirely, including from both
                    // reverse indexes.
                    if (string.IsNullOrWhiteSpace(item.SourcePath) || string.IsNullOrWhiteSpace(item.ToPath)) continue;
                    dict[item.SourcePath] = item.ToPath;
                    // 全局反向索引（ToPath -> SourcePath），不区分大小写
                    newToPathReverse.TryAdd(item.ToPath, item.SourcePath);
                    // skin-aware 索引，便于按 ToPath 找到对应 skin（多 skin 共享 ToPath 时以首个为准）
                    if (!string.IsNullOrWhiteSpace(g.Key))
                    {
                        newToPathTypeIndex.TryAdd(item.ToPath, g.Key);
                    }
                }
                newPathMap[g.Key ?? string.Empty] = dict;
            }

            var groupedFields = fields.GroupBy(f => f.Type ?? string.Empty);
            foreach (var g in groupedFields)
            {
                var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in g)
                {
                    if (string.IsNullOrWhiteSpace(item.SourceField) || string.IsNullOrWhiteSpace(item.ToField)) continue;
                    dict[item.SourceField] = item.ToField;
                }
                newFieldMap[g.Key ?? string.Empty] = dict;
            }

            // Each static field is replaced by a single reference assignment, so readers that
            // already fetched the old dictionaries keep using them.
            _pathMap = newPathMap;
            _fieldMap = newFieldMap;
            _toPathReverse = newToPathReverse;
            _toPathTypeIndex = newToPathTypeIndex;
        }

        public string? MapPathToSkin(string skin, string realPath)
        {
            if (_pathMap.TryGetValue(skin, out var dict) && dict.TryGetValue(realPath, out var to))
            {
                return to;
            }
            return null;
        }

        public string? MapPathToReal(string skin, string skinPath)
        {
            if (_pathMap.TryGetValue(skin, out var dict))
            {
                // Scans every entry and compares values with ==, which is case-sensitive, unlike
                // the case-insensitive key lookup in MapPathToSkin; if several sources share a
                // target, the first the scan meets wins, and on no match the default pair's null
                // Key gives null.
                var reverse = dict.FirstOrDefault(x => x.Value == skinPath);
                if (!string.IsNullOrEmpty(reverse.Key)) return reverse.Key;
            }
            return null;
        }

        public string? MapPathToRealByToPath(string skinPath)
        {
            if (string.IsNullOrWhiteSpace(skinPath)) return null;
            // Uses the global index, so the skin is ignored and a target shared by several skins
            // resolves to the source from the row added first.
            if (_toPathReverse.TryGetValue(skinPath, out var real)) return real;
            return null;
        }

        public string MapFieldToSkin(string skin, string field)
        {
            if (_fieldMap.TryGetValue(skin, out var dict) && dict.TryGetValue(field, out var to))
            {
                return to;
            }
            // Unmapped fields pass through: with no entry for "userName" in the skin, "userName"
            // comes back.
            return field;
        }

        public string MapFieldToReal(string skin, string field)
        {
            if (_fieldMap.TryGetValue(skin, out var dict))
            {
                // Same linear, case-sensitive value scan as MapPathToReal, but falls back to the
                // input name when nothing matches.
                var reverse = dict.FirstOrDefault(x => x.Value == field);
                if (!string.IsNullOrEmpty(reverse.Key)) return reverse.Key;
            }
            return field;
        }

        public IReadOnlyDictionary<string, string> GetFieldMap(string skin)
        {
            if (!_fieldMap.TryGetValue(skin, out var dict))
            {
                // An unknown skin gets a fresh empty dictionary, whereas a known skin gets the
                // cached dictionary itself behind the read-only interface.
                return new Dictionary<string, string>();
            }
            return dict;
        }

        /// <summary>
        /// 根据 ToPath 查找对应的 skin（不区分大小写）。返回首个匹配的 skin 名称。
        /// </summary>
        public string? GetSkinByToPath(string skinPath)
        {
            if (string.IsNullOrWhiteSpace(skinPath)) return null;
            // Only rows with a non-blank skin were indexed, so targets from the empty-Type group
            // return null here.
            if (_toPathTypeIndex.TryGetValue(skinPath, out var skin)) return skin;
            return null;
        }
    }

    // internal seed model used for optional mappings.json
    internal class SkinMappingSeed
    {
        /// <summary>
        /// Deserialised case-insensitively from a JSON object with Paths and Fields arrays; either
        /// may be absent or empty and is then ignored.
        /// </summary>
        public List<ChangePathInfoEntity>? Paths { get; set; }
        public List<ChangeFieldInfoEntity>? Fields { get; set; }
    }
}
