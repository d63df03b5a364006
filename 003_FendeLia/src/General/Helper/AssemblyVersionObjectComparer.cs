/*
 * Turns dotted version strings, or a given assembly's version, into four integer parts and reports
 * the most significant part in which two such versions differ. Parsing and comparison are separate
 * steps: callers build two VersionObjects, from strings or from the assembly, then pass both to
 * the static GetAssemblyDifference.
 */
using System;
using System.Reflection;

namespace FendeLia.General.Helper
{
	public class AssemblyVersionObjectComparer
	{
        public class VersionObject
        {
            public int major { get; internal set; }
            public int minor { get; internal set; }
            public int build { get; internal set; }
            public int commit { get; internal set; }
        }

        [Flags]
        public enum DIFFERENCE
        {
            MAJOR = (1 << 0),
            MINOR = (1 << 1),
            BUILD = (1 << 2),
            COMMIT = (1 << 3),
            EQUAL = (1 << 4)
        }

        private readonly Assembly assembly;

        public AssemblyVersionObjectComparer(Assembly assembly)
        {
            this.assembly = assembly;
        }

        /// <summary>
        /// Parts are read in order and missing ones stay 0, so "2.5" gives major 2, minor 5, build
        /// 0, commit 0. Parts past the fourth are ignored, and a non-numeric part makes
        /// Convert.ToInt32 throw FormatException.
        /// </summary>
        private VersionObject CreateVersionAsObject(string versionString = "")
        {
            VersionObject v = null;
            string[] splitted = versionString.Split('.');
            v = new VersionObject();

            if (splitted.Length >= 1)
            {
                v.major = Convert.ToInt32(splitted[0]);
            }

            if (splitted.Length >= 2)
            {
                v.minor = Convert.ToInt32(splitted[1]);
            }

            if (splitted.Length >= 3)
            {
                v.build = Convert.ToInt32(splitted[2]);
            }

            if (splitted.Length >= 4)
            {
                v.commit = Convert.ToInt32(splitted[3]);
            }

            return v;
        }

        public VersionObject GetVersionAsObject(string versionString)
        {
            return CreateVersionAsObject(versionString);
        }

        public VersionObject GetVersionAsObject()
        {

            // Without an assembly from the constructor there is no version to read, so null.
            if(assembly == null) { 
                return null;
            }

            return CreateVersionAsObject(assembly.GetName().Version.ToString());
        }

        public static DIFFERENCE GetAssemblyDifference(VersionObject objectToCompare, VersionObject compareWith)
        {
            if (objectToCompare.major != compareWith.major)
            {
                return DIFFERENCE.MAJOR;
            }
            else if (objectToCompare.minor != compareWith.minor)
            {
                return DIFFERENCE.MINOR;
            }
            else if (objectToCompare.build != compareWith.build)
            {
                return DIFFERENCE.BUILD;
            }
            else if (objectToCompare.commit != compareWith.commit)
            {
                return DIFFERENCE.COMMIT;
            }
            else
            {
                return DIFFERENCE.EQUAL;
            }
        }
    }
}
