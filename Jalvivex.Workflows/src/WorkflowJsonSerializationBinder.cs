/*
 * Resolves type names for Json.NET deserialization. It tries the exact assembly-qualified name
 * first, then matches the simple type name against a supplied list of types, then falls back to
 * optional types, recording each name that needed a fallback. Serialization writes the full type
 * name with the assembly's simple name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Serialization;

namespace Jalvivex.Workflows
{
    // this is sometimes needed to resolve the correct type for the serialization process
    public class WorkflowJsonSerializationBinder : System.Runtime.Serialization.SerializationBinder, ISerializationBinder
    {
        // ReSharper disable once MemberCanBePrivate.Global
        public Type FallbackType { get; set; }
        public Type FallbackNodeType { get; set; }
        public IReadOnlyList<string> UnresolvedTypeNames => _unresolvedTypeNames;

        private readonly List<string> _unresolvedTypeNames = new List<string>();
        
        private readonly IEnumerable<Type> _lookUpTypes;

        public WorkflowJsonSerializationBinder(IEnumerable<Type> lookUpTypes)
        {
            _lookUpTypes = lookUpTypes;
        }

        public override void BindToName(Type serializedType, out string assemblyName, out string typeName)
        {
            typeName = serializedType.FullName;
            // Version and culture are left out, so the written name is only the
            // namespace-qualified type plus the assembly's short name.
            assemblyName = serializedType.Assembly.GetName().Name;
        }

        public override Type BindToType(string assemblyName, string typeName)
        {
            // for in-memory types (=in debugger)
            var resolvedType = Type.GetType($"{typeName}, {assemblyName}");

            if (resolvedType == null && !string.IsNullOrWhiteSpace(typeName))
            {
                // for dynamically loaded assemblies (= plugins or after recompiling)
                var type = typeName.Split(new[] { '.', '+' }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
                // _lookUpTypes is enumerated again on every unresolved name.
                var typeFromStore = _lookUpTypes.FirstOrDefault(x => x.Name == type);
                if (typeFromStore != null)
                {
                    return typeFromStore;
                }

                var unresolvedTypeName = $"{typeName}, {assemblyName}";

                if (FallbackNodeType != null)
                {
                    // Unmatched names containing "ViewModel" get FallbackNodeType ahead of
                    // FallbackType.
                    if (typeName.Contains("ViewModel") || typeName.Contains("ViewModels"))
                    {
                        _unresolvedTypeNames.Add(unresolvedTypeName);
                        return FallbackNodeType;
                    }
                }

                // fallback     
                if (FallbackType != null)
                {
                    _unresolvedTypeNames.Add(unresolvedTypeName);
                    return FallbackType;
                }

                // Nothing matched and no fallback is set. The name is not recorded as unresolved
                // in this case.
                return null;
            }

            return resolvedType;
        }

    }
}
