/*
 * Reads an assembly's name and version into an SdkVersion, a plain name and version pair.
 */
namespace System.Reflection
{
    public static class SdkVersionExtensions
    {
        /// <summary>
        /// 获取程序集的名称和版本
        /// </summary>
        /// <param name="asm"></param>
        /// <returns></returns>
        public static SdkVersion GetNameAndVersion(this Assembly asm)
        {
            AssemblyName assemblyName = asm.GetName();
            var name = assemblyName.Name;
            // The informational version, a free-form string, is preferred. Without that attribute
            // the numeric AssemblyName.Version is used.
            var version = (asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? assemblyName.Version.ToString());
            return new SdkVersion
            {
                Name = name,
                Version = version
            };
        }
    }

    public class SdkVersion
    {
        public string Name { get; set; }
        public string Version { get; set; }
    }
}
