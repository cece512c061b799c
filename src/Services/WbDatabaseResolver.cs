/*
 * Finds the file wb_point_db.sqlite and returns its full path, or null if it cannot be found.
 * Resolve tries an existing explicit path first, then the cached result, then each known subpath
 * under each AppData root, and finally a bounded breadth-first scan of those roots. Any path found
 * by a search is stored in a static cache and reused while the file still exists. ClearCache
 * forces the next call to search again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using pridevio.Helpers;
namespace pridevio.Services
{
    /// <summary>
    /// 通用 WB 数据库路径解析。
    /// </summary>
    public static class WbDatabaseResolver
    {
        /// <summary>
        /// Shared by all callers. It is set only by a successful search and cleared by ClearCache
        /// or when the cached file has gone.
        /// </summary>
        private static string _cachedPath;
        public static string Resolve(string explicitPath = null)
        {
            // An explicit path is used only if the file exists, and it is never cached. Otherwise
            // the normal search runs.
            if (!string.IsNullOrWhiteSpace(explicitPath) && File.Exists(explicitPath))
            {
                return explicitPath;
            }
            if (_cachedPath != null && File.Exists(_cachedPath))
            {
                return _cachedPath;
            }
            // Drops a cached path whose file no longer exists, so a failed search leaves no stale
            // value.
            _cachedPath = null;
            foreach (string root in GetSearchRoots())
            {
                foreach (string subPath in Constants.WbMonitor.KnownSubPaths)
                {
                    string dbPath = Path.Combine(root, subPath, "wb_point_db.sqlite");
                    if (File.Exists(dbPath))
                    {
                        _cachedPath = dbPath;
                        return dbPath;
                    }
                }
            }
            // Used only when no known subpath matched. GetSearchRoots is enumerated again here, so
            // the environment is re-read.
            foreach (string root in GetSearchRoots())
            {
                string result = LimitedSearch(root, "wb_point_db.sqlite", 4);
                if (result != null)
                {
                    _cachedPath = result;
                    return result;
                }
            }
            return null;
        }
        public static void ClearCache()
        {
            _cachedPath = null;
        }
        private static IEnumerable<string> GetSearchRoots()
        {
            // The comparison ignores case, so a folder reached through both APPDATA and
            // USERPROFILE\AppData\Roaming is yielded once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string envName in new[] { "APPDATA", "LOCALAPPDATA" })
            {
                string val = Environment.GetEnvironmentVariable(envName);
                if (!string.IsNullOrEmpty(val) && Directory.Exists(val) && seen.Add(val))
                {
                    yield return val;
                }
            }
            string userProfile = Environment.GetEnvironmentVariable("USERPROFILE");
            if (!string.IsNullOrEmpty(userProfile))
            {
                string roaming = Path.Combine(userProfile, "AppData", "Roaming");
                if (Directory.Exists(roaming) && seen.Add(roaming)) yield return roaming;
                string local = Path.Combine(userProfile, "AppData", "Local");
                if (Directory.Exists(local) && seen.Add(local)) yield return local;
            }
        }
        private static string LimitedSearch(string root, string target, int maxDepth)
        {
            // Breadth-first, so the shallowest match is returned first.
            var queue = new Queue<(string dir, int depth)>();
            queue.Enqueue((root, 0));
            while (queue.Count > 0)
            {
                var (dir, depth) = queue.Dequeue();
                try
                {
                    string candidate = Path.Combine(dir, target);
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                    // With maxDepth 4, directories at depth 4 are checked for the file but are not
                    // expanded.
                    if (depth >= maxDepth)
                    {
                        continue;
                    }
                    foreach (string sub in Directory.GetDirectories(dir))
                    {
                        string name = Path.GetFileName(sub).ToLowerInvariant();
                        // Every child of the root is queued. Below that, a folder is queued only
                        // if its lowercased name contains a keyword. For example, root\X\Y is
                        // explored only if "y" matches.
                        if (depth == 0 || Constants.WbMonitor.SearchKeywords.Any(k => name.Contains(k)))
                        {
                            queue.Enqueue((sub, depth + 1));
                        }
                    }
                }
                catch (UnauthorizedAccessException)
                {
                }
                catch (IOException)
                {
                }
            }
            return null;
        }
    }
}
