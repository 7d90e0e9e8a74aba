/*
 * Resolves assemblies the runtime cannot find by loading a DLL with the same simple name from this
 * assembly's own folder, then from its SharpGLTFWrapper subfolder.
 */
using System;
using System.IO;
using System.Reflection;

namespace FormaRhino
{
    public class CustomAssemblyResolver
    {
        public static Assembly AssemblyResolveHandler(object sender, ResolveEventArgs args)
        {
            try
            {
                string assemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string requestedAssemblyName = args.Name.Split(',')[0] + ".dll";
                string assemblyFilePath = Path.Combine(assemblyPath, requestedAssemblyName);

                if (File.Exists(assemblyFilePath))
                {
                    return Assembly.LoadFrom(assemblyFilePath);
                }

                // Fallback for subfolders
                assemblyFilePath = Path.Combine(assemblyPath, "SharpGLTFWrapper", requestedAssemblyName);

                if (File.Exists(assemblyFilePath))
                {
                    return Assembly.LoadFrom(assemblyFilePath);
                }
            }
            catch { }

            // Any exception or missing file yields null, which leaves the runtime to report the
            // load failure.
            return null;
        }
    }
}
