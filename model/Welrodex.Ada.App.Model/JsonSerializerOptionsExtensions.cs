/*
 * Adds a resolver modifier so that AccountingTaskBase values are written with a "$type"
 * discriminator and read back as SendEmailAccountingTask when the discriminator names that type.
 * An existing DefaultJsonTypeInfoResolver on the options is reused, so modifiers already on it are
 * kept.
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Welrodex.Ada.App.Model;

public static class JsonSerializerOptionsExtensions
{
    /// <summary>
    /// Writes each accounting task with a "$type" discriminator and reads it back as that type.
    /// </summary>
    public static JsonSerializerOptions ConfigureAdaDtoInheritance(this JsonSerializerOptions options)
    {
        // Any other kind of resolver, including a source-generated context, is replaced by a fresh
        // default one rather than wrapped.
        var resolver = options.TypeInfoResolver as DefaultJsonTypeInfoResolver ?? new DefaultJsonTypeInfoResolver();
        resolver.Modifiers.Add(typeInfo =>
        {
            // Only the declared base type gets the discriminator; a value typed as
            // SendEmailAccountingTask itself is written without one.
            if (typeInfo.Type != typeof(AccountingTaskBase))
                return;
            typeInfo.PolymorphismOptions = new JsonPolymorphismOptions
            {
                DerivedTypes = { new JsonDerivedType(typeof(SendEmailAccountingTask), nameof(SendEmailAccountingTask)) }
            };
        });
        // This must run before the options serialise anything: once used, the options are
        // read-only and setting the resolver throws InvalidOperationException.
        options.TypeInfoResolver = resolver;
        return options;
    }
}
