using System;
using System.Collections.Generic;
using System.Reflection;

namespace ElreTix
{
    /// <summary>
    /// Registry that auto-discovers and clears all ElreTix static caches,
    /// preventing data leakage when the player switches servers.
    ///
    /// HOW IT WORKS:
    /// Any class in the ElreTix assembly that defines a static method
    /// `public static void ClearAll()` is automatically discovered via reflection
    /// and invoked when the registry's ClearAll() is called.
    ///
    /// This means:
    /// - Patch files don't need to be modified when new patches are added
    /// - As long as they implement the `ClearAll()` convention, cache clearing is automatic
    /// </summary>
    public static class StaticCacheRegistry
    {
        /// <summary>
        /// Filled only once, on the first ClearAll call.
        /// </summary>
        private static readonly List<MethodInfo> clearMethods = new List<MethodInfo>();
        private static bool discovered = false;

        /// <summary>
        /// Auto-discovers all ClearAll() methods in the ElreTix assembly.
        /// Called automatically on first ClearAll() invocation.
        /// </summary>
        private static void DiscoverClearMethods()
        {
            if (discovered) return;
            // Set before scanning, so a failed scan is not retried and leaves the list partly
            // filled or empty.
            discovered = true;

            try
            {
                clearMethods.Clear();

                var executingAssembly = Assembly.GetExecutingAssembly();
                // Can throw ReflectionTypeLoadException, in which case nothing is registered.
                var allTypes = executingAssembly.GetTypes();

                foreach (var type in allTypes)
                {
                    try
                    {
                        // Look for public static void ClearAll()
                        var method = type.GetMethod(
                            "ClearAll",
                            BindingFlags.Static | BindingFlags.Public,
                            null,
                            Type.EmptyTypes,
                            null
                        );

                        if (method == null)
                        {
                            continue;
                        }

                        // Skip our own registry's ClearAll method to prevent infinite recursion.
                        if (method.DeclaringType == typeof(StaticCacheRegistry))
                        {
                            continue;
                        }

                        // Verify return type is void
                        if (method.ReturnType != typeof(void))
                        {
                            continue;
                        }

                        // Verify it's not a generic method definition
                        if (method.IsGenericMethodDefinition)
                        {
                            continue;
                        }

                        clearMethods.Add(method);
                    }
                    catch
                    {
                        // Skip types that can't be inspected
                        continue;
                    }
                }
            }
            catch
            {
                // Defensive: if assembly inspection fails, we don't crash the mod
            }
        }

        /// <summary>
        /// Invokes all discovered ClearAll() methods in the ElreTix assembly.
        /// Call this on disconnect/server change to prevent cache leakage.
        /// </summary>
        public static void ClearAll()
        {
            DiscoverClearMethods();

            // Iterate over a snapshot of the discovered methods
            var methodsSnapshot = clearMethods.ToArray();

            for (int i = 0; i < methodsSnapshot.Length; i++)
            {
                var method = methodsSnapshot[i];
                try
                {
                    // A failure in one cache is logged and the remaining caches are still cleared.
                    method.Invoke(null, null);
                }
                catch (Exception ex)
                {
                    // Log error but continue with other caches
                    try
                    {
                        Log.Warning($"[StaticCacheRegistry] Failed to clear cache via {method.DeclaringType?.FullName}.{method.Name}: {ex}");
                    }
                    catch
                    {
                        // Even logging failed — this is truly defensive, don't crash
                    }
                }
            }
        }
    }
}
