// Stand-in for Prism (Prism.Ioc): the container the application registers and resolves its services with.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Prism.Ioc
{
    /// <summary>Resolves registered services.</summary>
    public interface IContainerProvider
    {
        /// <summary>Resolves an instance of <paramref name="type"/>.</summary>
        object Resolve(Type type);

        /// <summary>Resolves the registration of <paramref name="type"/> named <paramref name="name"/>.</summary>
        object Resolve(Type type, string name);
    }

    /// <summary>Registers services.</summary>
    public interface IContainerRegistry
    {
        /// <summary>Registers <paramref name="instance"/> as the service <paramref name="type"/>.</summary>
        IContainerRegistry RegisterInstance(Type type, object instance);

        /// <summary>Registers <paramref name="factoryMethod"/> under <paramref name="name"/> to create each <paramref name="type"/> resolved.</summary>
        IContainerRegistry Register(Type type, Func<IContainerProvider, object> factoryMethod, string name);
    }

    /// <summary>
    /// A small working container: instances, named factories, and concrete types built through
    /// their public constructor with the most parameters, each parameter resolved in turn.
    /// </summary>
    public class ContainerExtension : IContainerProvider, IContainerRegistry
    {
        private readonly Dictionary<(Type, string), Func<object>> registrations = new Dictionary<(Type, string), Func<object>>();

        public ContainerExtension()
        {
            RegisterInstance(typeof(IContainerProvider), this);
        }

        public IContainerRegistry RegisterInstance(Type type, object instance)
        {
            registrations[(type, null)] = () => instance;
            return this;
        }

        public IContainerRegistry Register(Type type, Func<IContainerProvider, object> factoryMethod, string name)
        {
            registrations[(type, name)] = () => factoryMethod(this);
            return this;
        }

        public object Resolve(Type type)
        {
            return Resolve(type, null);
        }

        public object Resolve(Type type, string name)
        {
            if (registrations.TryGetValue((type, name), out var factory))
            {
                return factory();
            }

            if (name != null || type.IsAbstract || type.IsInterface)
            {
                throw new InvalidOperationException($"Nothing is registered for {type.FullName}{(name == null ? string.Empty : " named " + name)}.");
            }

            return Create(type);
        }

        private object Create(Type type)
        {
            var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).FirstOrDefault()
                ?? throw new InvalidOperationException($"{type.FullName} has no public constructor.");
            return constructor.Invoke(constructor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray());
        }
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

    /// <summary>Generic form of <see cref="IContainerRegistry.RegisterInstance(Type, object)"/>.</summary>
    public static class IContainerRegistryExtensions
    {
        /// <summary>Registers <paramref name="instance"/> as the service <typeparamref name="T"/>.</summary>
        public static IContainerRegistry RegisterInstance<T>(this IContainerRegistry registry, T instance)
        {
            return registry.RegisterInstance(typeof(T), instance);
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
