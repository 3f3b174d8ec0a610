// Stand-in for Prism (Prism.Modularity): the module contract the host loads plug-ins through.
using System;
using Prism.Ioc;

namespace Prism.Modularity
{
    /// <summary>A plug-in module: registers its types, then initializes once the container is built.</summary>
    public interface IModule
    {
        /// <summary>Registers the module's types with the container.</summary>
        void RegisterTypes(IContainerRegistry containerRegistry);

        /// <summary>Called after every module has registered its types.</summary>
        void OnInitialized(IContainerProvider containerProvider);
    }

    /// <summary>Names a module that must be initialized before the module it is applied to.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ModuleDependencyAttribute : Attribute
    {
        /// <summary>Creates the dependency on <paramref name="moduleName"/>.</summary>
        public ModuleDependencyAttribute(string moduleName)
        {
            ModuleName = moduleName;
        }

        /// <summary>The module depended on.</summary>
        public string ModuleName { get; }
    }
}
