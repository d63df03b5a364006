/*
 * Walks the current call stack to find the assemblies whose methods sit in namespaces starting
 * with one of a fixed list of prefixes. GetCallingLcAssemblies collects them in frame order,
 * innermost call first, skipping this library's own assembly and repeats. GetCallingLcAssembly
 * returns the first of these, or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Diagnostics;

namespace FendeLia.General.Helper
{
	public class AssemblyHelper
	{
        public static Assembly GetCallingLcAssembly()
        {
            var assemblies = GetCallingLcAssemblies();
            // An empty array, meaning no frame matched, gives null rather than an index error.
            if(assemblies.Length > 0)
            {
                return assemblies[0];
            }

            return null;
        }

        public static Assembly[] GetCallingLcAssemblies()
        {
            var list = new List<Assembly>();
            var myAssembly = Assembly.GetExecutingAssembly();
            var stackTrace = new StackTrace();
            var stackFrames = stackTrace.GetFrames();
            string[] nsSearchList = { "Talrolia", "Pritezo", "ZenmeRa", "con2lab", "ldtclient", "gdt_to_oa" };

            // Only frames whose declaring type's namespace starts with one of these prefixes
            // count (frames without a type or namespace don't); this library's own assembly is
            // excluded below.
            foreach (var sf in stackFrames.Where(sf => nsSearchList.Any(ns => sf.GetMethod()?.DeclaringType?.Namespace?.StartsWith(ns) == true)))
            {
                var assembly = sf.GetMethod().DeclaringType.Assembly;
                // The Contains check keeps each assembly once, at the position of its first
                // matching frame.
                if (assembly != myAssembly && !list.Contains(assembly))
                {
                    list.Add(assembly);
                }
            }

            return list.ToArray();
        }
    }
}
