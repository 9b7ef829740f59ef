/*
 * Resolves assemblies that the runtime cannot find by loading them from manifest resources
 * embedded in the executing assembly, inflating deflate-compressed ones first. Once Attach hooks
 * ResolveAssembly to the current domain's AssemblyResolve event, each request is checked in order:
 * the negative cache, then the assemblies already loaded in the domain, then the static name
 * tables filled by the static constructor. Those tables map a lowercased name, prefixed by culture
 * for satellite assemblies, to a resource name. Names that match nothing are cached, so later
 * requests for them return null at once.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Runtime.Versioning;
using System.IO.Compression;
using System.Security.Cryptography;
using Costura;

namespace Costura
{
    internal static class AssemblyLoader
    {
        /// <summary>
        /// Every read and write of nullCache takes this lock.
        /// </summary>
        private static object nullCacheLock = new object();
        /// <summary>
        /// Keys are full requested names that no embedded resource matched; the value is unused.
        /// </summary>
        private static Dictionary<string, bool> nullCache = new Dictionary<string, bool>();

        /// <summary>
        /// Keys are produced by GetAssemblyResourceName and values are manifest resource names;
        /// symbolNames uses the same keys for debug symbols.
        /// </summary>
        private static Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        private static Dictionary<string, string> symbolNames = new Dictionary<string, string>();

        private static string CultureToString(System.Globalization.CultureInfo culture)
        {
            if (culture == null)
            {
                return string.Empty;
            }
            return culture.Name;
        }

        /// <summary>
        /// Matches on simple name and culture only, ignoring case; version and public key token are
        /// not compared, so any loaded version satisfies the request.
        /// </summary>
        private static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var currentDomain = AppDomain.CurrentDomain;
            var loadedAssemblies = currentDomain.GetAssemblies();
            foreach (var assembly in loadedAssemblies)
            {
                var an = assembly.GetName();
                if (string.Equals(an.Name, name.Name, StringComparison.InvariantCultureIgnoreCase)
                    && string.Equals(CultureToString(an.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    return assembly;
                }
            }
            return null;
        }
        private static string GetAssemblyResourceName(AssemblyName requestedAssemblyName)
        {
            // For example, MyLib with culture fr-FR becomes fr-fr.mylib, and MyLib with no culture
            // stays mylib.
            string resourceName = requestedAssemblyName.Name.ToLowerInvariant();
            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                resourceName = (CultureToString(requestedAssemblyName.CultureInfo) + @"." + requestedAssemblyName.Name).ToLowerInvariant();
            }
            return resourceName;
        }

        private static void CopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[81920];
            int read;

            // Read returns 0 only at end of stream, so the loop copies everything however many
            // bytes each call yields.
            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }

        private static Stream LoadStream(string fullName)
        {
            var executingAssembly = Assembly.GetExecutingAssembly();
            // The data is fully inflated into memory before the using blocks dispose the resource
            // and deflate streams, and the MemoryStream is rewound so callers read from the start.
            if (fullName.EndsWith(".compressed"))
            {
                using (var compressedStream = executingAssembly.GetManifestResourceStream(fullName))
                using (var deflateStream = new DeflateStream(compressedStream, CompressionMode.Decompress))
                {
                    var memStream = new MemoryStream();
                    CopyTo(deflateStream, memStream);
                    memStream.Position = 0;
                    return memStream;
                }
            }
            return executingAssembly.GetManifestResourceStream(fullName);
        }
        private static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            string resourceName;
            if (resourceNames.TryGetValue(name, out resourceName))
            {
                return LoadStream(resourceName);
            }
            return null;
        }

        private static byte[] ReadStream(Stream stream)
        {
            // Sizes the buffer from stream.Length, so the stream must support Length, as the
            // MemoryStream from LoadStream does.
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }
        private static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            var assemblyResourceName = GetAssemblyResourceName(requestedAssemblyName);
            var assemblyRawBytes = default(byte[]);

            using (var assemblyStream = LoadStream(assemblyNames, assemblyResourceName))
            {
                if (assemblyStream == null)
                {
                    return null;
                }
                assemblyRawBytes = ReadStream(assemblyStream);
            }

            // Symbols are looked up under the same key as the assembly; if none are embedded, the
            // assembly loads without them.
            using (var symbolsStream = LoadStream(symbolNames, assemblyResourceName))
            {
                if (symbolsStream != null)
                {
                    var symbolsRawBytes = ReadStream(symbolsStream);
                    return Assembly.Load(assemblyRawBytes, symbolsRawBytes);
                }
            }

            return Assembly.Load(assemblyRawBytes);
        }
        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            var name = e.Name;
            var requestedAssemblyName = new AssemblyName(name);
            // A name that failed before returns null at once, skipping the domain scan and the
            // resource lookup.
            lock (nullCacheLock)
            {
                if (nullCache.ContainsKey(name))
                {
                    return null;
                }
            }
            var existingAssembly = ReadExistingAssembly(requestedAssemblyName);
            if (existingAssembly != null)
            {
                return existingAssembly;
            }

            var assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, requestedAssemblyName);
            if (assembly == null)
            {
                lock (nullCacheLock)
                {
                    nullCache[name] = true;
                }

                // Only retargetable references fall back to a normal load by the parsed name; for
                // any other name null is returned, so the load fails.
                if ((requestedAssemblyName.Flags & AssemblyNameFlags.Retargetable) != 0)
                {
                    assembly = Assembly.Load(requestedAssemblyName);
                }
            }

            return assembly;
        }
        public static void Attach(bool subscribe)
        {
            // Exchange stores 1 and returns the prior value, so only the first call goes on; later
            // calls do nothing, even with subscribe true, and a first call with subscribe false
            // still uses up the attach.
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }

            if (subscribe)
            {
                AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
            }
        }

        private static int isAttached;

        static AssemblyLoader()
        {
            // Keys match what GetAssemblyResourceName yields for culture-neutral names;
            // newtonsoft.json has no symbols entry, so it loads from bytes alone.
            assemblyNames.Add("costura", "costura.costura.dll.compressed");
            symbolNames.Add("costura", "costura.costura.pdb.compressed");
            assemblyNames.Add("newtonsoft.json", "costura.newtonsoft.json.dll.compressed");
        }
    }
}
