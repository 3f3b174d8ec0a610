// Stand-in for the host application's SDK (PrisaDex.MLInfrastructure): loads images embedded in an assembly.
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace PrisaDex.MLInfrastructure
{
    /// <summary>
    /// Loads images embedded in assemblies. The stand-in hands out the image file's bytes
    /// instead of a WPF image.
    /// </summary>
    public static class ImageResourceLoader
    {
        /// <summary>
        /// The bytes of the resource of the calling assembly whose name ends with
        /// <paramref name="name"/>, or null when there is none.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static object LoadCallingAssemblyBitmap(string name)
        {
            return Load(Assembly.GetCallingAssembly(), name);
        }

        /// <summary>
        /// As <see cref="LoadCallingAssemblyBitmap"/>: the image's bytes, or null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static object LoadCallingAssemblyImage(string name)
        {
            return Load(Assembly.GetCallingAssembly(), name);
        }

        /// <summary>
        /// The bytes of the resource <paramref name="name"/> of the loaded assembly named
        /// <paramref name="assemblyName"/>, or null when either is not there.
        /// </summary>
        public static object LoadImageFromAssembly(string assemblyName, string name)
        {
            var assembly = System.AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == assemblyName);
            return assembly == null ? null : Load(assembly, name);
        }

        private static object Load(Assembly assembly, string name)
        {
            var resourceName = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(name));
            if (resourceName == null)
            {
                return null;
            }

            using (var stream = assembly.GetManifestResourceStream(resourceName))
            using (var bytes = new MemoryStream())
            {
                stream.CopyTo(bytes);
                return bytes.ToArray();
            }
        }
    }
}
