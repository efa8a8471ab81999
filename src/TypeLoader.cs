/*
 * Uses reflection over the assemblies loaded in the process to find the concrete classes
 * assignable to a given type, keeping the types that did load when an assembly only partly loads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Talrenia.Common.Helpers
{
    public class TypeLoader
    {
        public static TypeLoader Instance { get; } = new TypeLoader();

        /// <summary>
        /// Every concrete class in the assemblies loaded in the process that derives from or
        /// implements T.
        /// </summary>
        public IEnumerable<Type> FindImplementingTypes<T>()
        {
            // ToList runs the search at once, so assemblies loaded later do not change a result
            // already returned.
            return AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(GetLoadableTypes)
                .Where(t => t.IsClass && !t.IsAbstract && typeof(T).IsAssignableFrom(t))
                .ToList();
        }

        private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // The exception carries the types that loaded, with nulls where loading failed,
                // and the nulls are dropped.
                return e.Types.Where(t => t != null)!;
            }
        }
    }
}
