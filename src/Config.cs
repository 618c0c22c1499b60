/*
 * Supplies the plug-in's display strings: company, title and file version are read from the
 * executing assembly's attributes, and VersionHint joins them for messages. When Config's static
 * fields are initialized, it also writes one load message to the Rhino command line, built from
 * VersionHint and AssemblyInfo's build commit.
 */
using System;
using System.Reflection;
using Rhino;

namespace Gridhive
{
    internal class Config
    {
        internal static string Company
        {
            get
            {
                string company = "";
                // The executing assembly is loaded again by its full name and all of its
                // attributes, inherited ones included, are scanned. The first
                // AssemblyCompanyAttribute found wins, and the result stays empty if there is
                // none.
                var assembly = Assembly.Load(Assembly.GetExecutingAssembly().FullName).GetCustomAttributes(true);
                foreach (var attr in assembly)
                {
                    if (attr is AssemblyCompanyAttribute v)
                    {
                        company = v.Company;
                        break;
                    }
                }
                return company;
            }
        }

        internal static string Title
        {
            get
            {
                string title = "";
                var assembly = Assembly.Load(Assembly.GetExecutingAssembly().FullName).GetCustomAttributes(true);
                foreach (var attr in assembly)
                {
                    if (attr is AssemblyTitleAttribute v)
                    {
                        title = v.Title;
                        break;
                    }
                }
                return title;
            }
        }

        internal static string Version
        {
            get
            {
                string version = "";
                var assembly = Assembly.Load(Assembly.GetExecutingAssembly().FullName).GetCustomAttributes(true);
                foreach (var attr in assembly)
                {
                    if (attr is AssemblyFileVersionAttribute v)
                    {
                        // The leading space stays in the result, so file version 1.2.0 gives "
                        // 1.2.0", and with VersionInfo "rc" the result is " 1.2.0-rc".
                        version += " " + v.Version;
                        break;
                    }
                }
                if (AssemblyInfo.VersionInfo.Length > 0)
                {
                    version += "-" + AssemblyInfo.VersionInfo;
                }
                return version;
            }
        }

        internal static string VersionHint => $"{Company} {Title} {Version}";

        private static string _printVersionAndBuildCommit()
        {
            if (AssemblyInfo.BuildCommit.Length > 0)
            {
                RhinoApp.WriteLine($"Loaded {VersionHint} ({AssemblyInfo.BuildCommit})");
            }
            else
            {
                RhinoApp.WriteLine($"Loaded {VersionHint}");
            }
            return "";
        }

        /// <summary>
        /// Assigning the call to a static field makes the message print once, during Config's
        /// static initialization; the empty return value exists only to fill this field.
        /// </summary>
        private static string _printVersionAndBuildCommitHack = _printVersionAndBuildCommit();

        internal static class URL
        {
            internal const string Url = "https://welretro.io/license";
        }
    }
}
