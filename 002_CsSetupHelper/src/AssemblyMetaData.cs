using System.Reflection;

namespace Talrelor.Deployment.SetupHelper
{
    /// <summary>
    /// The platform an assembly file is built for, read from its PE kind.
    /// </summary>
    internal class AssemblyMetaData
    {
        /// <summary>
        /// The platforms an assembly can target.
        /// </summary>
        public enum TargetPlatform
        {
            AnyCpu,
            X86,
            X64
        }

        /// <summary>
        /// Gets the platform the assembly targets.
        /// </summary>
        public TargetPlatform Platform { get; private set; }

        /// <summary>
        /// Reads the platform of an assembly file.
        /// </summary>
        /// <param name="path">The assembly file.</param>
        /// <returns>The assembly's meta data.</returns>
        public static AssemblyMetaData ReadFile(string path)
        {
            PortableExecutableKinds kinds;
            ImageFileMachine machine;
            // A reflection-only load reads the metadata without running the assembly's code. A
            // missing or non-.NET file throws here, and the exception reaches the caller.
            Assembly.ReflectionOnlyLoadFrom(path).ManifestModule.GetPEKind(out kinds, out machine);

            AssemblyMetaData metaData = new AssemblyMetaData();
            // PE32Plus is tested first, so any 64-bit image is X64 whatever its other flags.
            if ((kinds & PortableExecutableKinds.PE32Plus) != 0)
            {
                metaData.Platform = TargetPlatform.X64;
            }
            else if ((kinds & PortableExecutableKinds.ILOnly) != 0 && (kinds & PortableExecutableKinds.Required32Bit) == 0)
            {
                // An IL-only image without Required32Bit can load in either bitness. Native images
                // and images that require 32-bit fall through to X86.
                metaData.Platform = TargetPlatform.AnyCpu;
            }
            else
            {
                metaData.Platform = TargetPlatform.X86;
            }

            return metaData;
        }
    }
}
