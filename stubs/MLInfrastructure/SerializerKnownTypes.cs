// Stand-in for the host application's SDK (PrisaDex.MLInfrastructure): the known types the host's serializer uses per container type.
using System;
using System.Collections.Generic;

namespace PrisaDex.MLInfrastructure
{
    /// <summary>Known types for the data contract serializer, per saved container type.</summary>
    public static class SerializerKnownTypes
    {
        private static readonly Dictionary<Type, List<Type>> knownTypes = new Dictionary<Type, List<Type>>();

        /// <summary>Lets <paramref name="knownType"/> be saved inside <paramref name="container"/>.</summary>
        public static void RegisterType(Type container, Type knownType)
        {
            if (!knownTypes.TryGetValue(container, out var types))
            {
                knownTypes[container] = types = new List<Type>();
            }

            if (!types.Contains(knownType))
            {
                types.Add(knownType);
            }
        }

        /// <summary>The types registered for <paramref name="container"/>.</summary>
        public static IReadOnlyList<Type> GetKnownTypes(Type container)
        {
            return knownTypes.TryGetValue(container, out var types) ? types : new List<Type>();
        }
    }
}
