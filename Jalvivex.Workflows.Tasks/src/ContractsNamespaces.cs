// Several tasks import these two namespaces without using a type from them; the declarations let
// those using directives compile.
namespace Jalvivex.Workflows.Contracts.Base { }
namespace Jalvivex.Workflows.Contracts.Messages { }
