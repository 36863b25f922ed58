using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.CodeAnalysis;

namespace Jalvivex.Workflows.Services
{
    public static class MethodExtensions
    {
        /// <summary>
        /// Read once, when the class is first used, and reused by every lookup that falls back to
        /// it.
        /// </summary>
        public static string EntrypointLocation = Process.GetCurrentProcess().MainModule.FileName;

        /// <summary>
        /// Return the path to an assembly file.
        /// Falls back to the entry point location when the assembly has no location.
        /// </summary>
        public static string GetLocation(this Assembly assembly)
        {
            string location = assembly.Location;
            // Assemblies loaded from a byte array have an empty Location, so the running process's
            // main module file stands in.
            if (String.IsNullOrWhiteSpace(location))
            {
                location = EntrypointLocation;
            }

            return location;
        }

        public static PortableExecutableReference CreateMetadataReference(this Type type)
        {
            // Reads the whole file into memory before building the reference.
            return MetadataReference.CreateFromImage(File.ReadAllBytes(type.Assembly.GetLocation()));
        }
    }
}
