// Stand-in for Prism (Prism.Ioc): the container the application resolves its services from.
using System;

namespace Prism.Ioc
{
    /// <summary>Resolves registered services.</summary>
    public interface IContainerProvider
    {
        /// <summary>Resolves an instance of <paramref name="type"/>.</summary>
        object Resolve(Type type);
    }

    /// <summary>Generic form of <see cref="IContainerProvider.Resolve(Type)"/>.</summary>
    public static class IContainerProviderExtensions
    {
        /// <summary>Resolves an instance of <typeparamref name="T"/>.</summary>
        public static T Resolve<T>(this IContainerProvider provider)
        {
            return (T)provider.Resolve(typeof(T));
        }
    }

    /// <summary>Holds the application's container.</summary>
    public static class ContainerLocator
    {
        private static Func<IContainerProvider> factory;
        private static IContainerProvider container;

        /// <summary>The container, created on first use by the factory that was set.</summary>
        public static IContainerProvider Container => container ?? (container = factory?.Invoke());

        /// <summary>Sets the factory of the container and forgets the current one.</summary>
        public static void SetContainerExtension(Func<IContainerProvider> containerFactory)
        {
            factory = containerFactory;
            container = null;
        }
    }
}
