namespace FENRENOR.Infrastructure.Extensions;

public static class TypeExtensions
{
    /// <summary>
    /// True when the type implements a closed form of the open generic interface.
    /// </summary>
    public static bool IsTypeDerivedFromGenericInterface(this Type type, Type genericInterface) =>
        type.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == genericInterface);
}
