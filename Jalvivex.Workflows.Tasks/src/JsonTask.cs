/*
 * Base of the JSON serialization tasks. The optional target type comes from the inherited type
 * setting (a type name or a Type from an expression) through ResolveType.
 */
namespace Jalvivex.Workflows.Tasks
{
    public abstract class JsonTask : ResolveTypeTaskBase
    {
    }
}
