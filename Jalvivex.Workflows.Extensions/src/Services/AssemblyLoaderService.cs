/*
 * Narrows a set of assemblies to the ones worth inspecting by dropping dynamic assemblies and any
 * whose simple name matches a fixed list of name prefixes or substrings.
 * FilterIrrelevantAssemblies applies IsIrrelevantAssemblyName to each assembly, which does the
 * name test.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Jalvivex.Workflows.Extensions.Services
{
    public class AssemblyLoaderService
    {
        public static IEnumerable<Assembly> FilterIrrelevantAssemblies(IEnumerable<Assembly> assemblies)
        {
            // ToArray makes the filter run once, here, so callers get a fixed result and repeated
            // enumeration does not re-run the name checks.
            assemblies = assemblies.Where(x => !IsIrrelevantAssemblyName(x.GetName().Name) && !x.IsDynamic).ToArray();

            return assemblies;
        }

        public static bool IsIrrelevantAssemblyName(string name)
        {
            // An assembly with a null, empty or whitespace simple name counts as irrelevant, so it
            // is filtered out.
            if (string.IsNullOrWhiteSpace(name))
            {
                return true;
            }

            // StartsWith tests match only at the start of the name, while Contains tests match
            // anywhere. For example, "System.Text.Json" is excluded by the "System." prefix, but a
            // bare "System" is not caught by it, and "MyFluentHelpers" is excluded because it
            // contains "Fluent".
            return name.StartsWith("System.") ||
                       name.StartsWith("Quartz") ||
                       name.StartsWith("CronExpressionDescriptor") ||
                       name.StartsWith("Coravel") ||
                       name.StartsWith("EasyNetQ") ||
                       name.StartsWith("OpenTelemetry") ||
                       name.StartsWith("NReco.") ||
                       name.StartsWith("NuGet.") ||
                       name.StartsWith("Newtonsoft.") ||
                       name.StartsWith("PresentationFramework") ||
                       name.StartsWith("Microsoft.CSharp") ||
                       name.StartsWith("Microsoft.Win32") ||
                       name.StartsWith("Microsoft.Extensions") ||
                       name.StartsWith("Microsoft.CodeAnalysis") ||
                       name.StartsWith("Microsoft.VisualStudio") ||
                       name.StartsWith("Microsoft.IntelliTrace") ||
                       name.StartsWith("Microsoft.ApplicationInsights") ||
                       name.StartsWith("IdentityModel") ||
                       name.StartsWith("PresentationCore") ||
                       name.StartsWith("AvalonDock") ||
                       name.StartsWith("Xceed") ||
                       name.StartsWith("Serilog") ||
                       name.StartsWith("Nodify") ||
                       name.StartsWith("Microsoft.Xaml") ||
                       name.StartsWith("SciSharp") ||
                       name.StartsWith("WindowsFormsIntegration") ||
                       name.Contains("UIAutomationProvider") ||
                       name.Contains("UIAutomationTypes") ||
                       name.Contains("DirectWriteForwarder") ||
                       name.Contains("Fluent") ||
                       name.Contains("ControlzEx") ||
                       name.Contains("ReachFramework") ||
                       name.Contains("WindowsBase") ||
                       name.Contains("netstandard") ||
                       name.Contains("mscorlib");
        }
    }
}
