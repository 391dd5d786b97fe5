/*
 * Builds System.Text.Json polymorphism metadata for every loaded type that derives from
 * SimilaritySearch.IItem. The constructor scans all loaded types once and maps each base type to
 * its concrete derived types. The modifier it registers reads that map whenever a JSON type
 * contract is created, so the scan must finish before serialization uses the resolver.
 */
using System.Text.Json.Serialization.Metadata;
using System.Reflection;
using System.Text.Json.Serialization;

namespace Erkennung.Base;

public class PolymorphicIItemResolver : DefaultJsonTypeInfoResolver
{
    // Mapping: interfaceType -> List of derived types
    private readonly Dictionary<Type, List<Type>> _polymorphicMap = new();

    public PolymorphicIItemResolver()
    {
        // Alle geladenen Typen ermitteln
        var allTypes = AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(GetTypesSafely)
            .Where(t => t != null)
            .ToList();

        // Rekursive Hierarchie-Erkennung ab IItem
        RegisterHierarchyRecursive(typeof(SimilaritySearch.IItem), allTypes);

        Modifiers.Add(ApplyPolymorphism);
    }

    /// <summary>
    /// Types missing from the map keep their plain contract. Mapped types get a "$type"
    /// discriminator, and each derived type is registered under its simple Name.
    /// </summary>
    private void ApplyPolymorphism(JsonTypeInfo typeInfo)
    {
        if (!_polymorphicMap.TryGetValue(typeInfo.Type, out var derivedTypes))
            return;

        typeInfo.PolymorphismOptions = new JsonPolymorphismOptions
        {
            TypeDiscriminatorPropertyName = "$type",
            IgnoreUnrecognizedTypeDiscriminators = true
        };

        foreach (var derived in derivedTypes)
        {
            typeInfo.PolymorphismOptions.DerivedTypes.Add(
                new JsonDerivedType(derived, derived.Name)
            );
        }
    }

    private void RegisterHierarchyRecursive(Type baseType, List<Type> allTypes)
    {
        // Example: abstract Query implements IItem, and concrete A and B derive from Query; then
        // both IItem and Query map to [A, B]. Abstract types and interfaces are walked through but
        // never listed.
        var derived = allTypes
            .Where(t => t != baseType && baseType.IsAssignableFrom(t))
            .ToList();

        if (derived.Any())
        {
            _polymorphicMap[baseType] = derived.Where(t => !t.IsAbstract && !t.IsInterface).ToList();

            // Rekursiv weiter unten
            foreach (var d in derived)
                RegisterHierarchyRecursive(d, allTypes);
        }
    }

#pragma warning disable IL2026 // Suppress trimming warnings for Assembly.GetTypes
    private static IEnumerable<Type> GetTypesSafely(Assembly asm)
    {
        try
        {
            return asm.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // An assembly that fails to load completely still contributes the types that did load.
            return ex.Types.Where(t => t != null);
        }
    }
#pragma warning restore IL2026
}
