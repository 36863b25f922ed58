/*
 * One package dependency; ToString renders, for example, "Foo v1.2.0 - net8.0 - feed", and null
 * fields appear blank.
 */
namespace Jalvivex.Workflows.Contracts.Dto
{
    public class ManagedWorkflowPackageInformation
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public string TargetFramework { get; set; }
        public string Source { get; set; }
        public string Type { get; set; }
        public override string ToString() => $"{Name} v{Version} - {TargetFramework} - {Source}";
    }
}
