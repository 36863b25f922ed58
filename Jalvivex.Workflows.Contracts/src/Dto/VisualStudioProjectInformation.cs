/*
 * Result of reading a project: its name, paths and package references. Packages has no
 * initializer, so it is null until assigned.
 */
using System.Collections.Generic;

namespace Jalvivex.Workflows.Contracts.Dto
{
    public sealed class VisualStudioProjectInformation
    {
        public List<ManagedWorkflowPackageInformation> Packages
        {
            get;
            set;
        }

        public string OutputPath
        {
            get;
            set;
        }

        public string ProjectPath
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }
    }
}
