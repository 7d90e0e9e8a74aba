// Stand-in for the CAD host's plug-in base class (RhinoCommon).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Rhino.Commands;
using Rhino.FileIO;

namespace Rhino.PlugIns
{
    public enum PlugInLoadTime { Disabled, AtStartup, WhenNeeded }

    public enum LoadReturnCode { Success, ErrorShowDialog, ErrorNoDialog }

    public class PlugInInfo
    {
        public string Name { get; internal set; }
        public string FileName { get; internal set; }
        public string Organization { get; internal set; }
        public bool ShipsWithRhino { get; internal set; }
    }

    public abstract class PlugIn
    {
        static readonly List<PlugIn> loaded = new List<PlugIn>();

        internal static PlugIn[] LoadedPlugIns
        {
            get { lock (loaded) return loaded.ToArray(); }
        }

        /// <summary>The plug-in assembly's [assembly: Guid].</summary>
        public Guid Id => GetType().Assembly.GetCustomAttribute<GuidAttribute>() is GuidAttribute g ? new Guid(g.Value) : Guid.Empty;

        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        protected virtual void OnShutdown() { }
        protected virtual bool ShouldCallWriteDocument(FileWriteOptions options) => false;
        protected virtual void WriteDocument(RhinoDoc doc, BinaryArchiveWriter archive, FileWriteOptions options) { }
        protected virtual void ReadDocument(RhinoDoc doc, BinaryArchiveReader archive, FileReadOptions options) { }

        /// <summary>Loaded plug-ins by id and name.</summary>
        public static Dictionary<Guid, string> GetInstalledPlugIns() => LoadedPlugIns.ToDictionary(p => p.Id, p => Info(p).Name);

        /// <summary>
        /// Only loaded plug-ins are searched, so this stub gives null for a plug-in that is
        /// installed but not loaded, which RhinoCommon still describes.
        /// </summary>
        public static PlugInInfo GetPlugInInfo(Guid pluginId) => LoadedPlugIns.FirstOrDefault(p => p.Id == pluginId) is PlugIn p ? Info(p) : null;

        static PlugInInfo Info(PlugIn p)
        {
            var a = p.GetType().Assembly;
            // ShipsWithRhino is fixed to false in this stub, while RhinoCommon reports true for
            // plug-ins installed with the host.
            return new PlugInInfo
            {
                Name = a.GetName().Name,
                FileName = a.Location,
                Organization = a.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company,
                ShipsWithRhino = false,
            };
        }

        // The host's part: loading and shutdown, and the calls the document makes on save and open.

        /// <summary>
        /// Creates the assembly's PlugIn subclass, runs its OnLoad, then creates its Command
        /// subclasses. Returns null when OnLoad fails (the error is written to the command line).
        /// </summary>
        public static PlugIn LoadPlugIn(Assembly assembly)
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            var plugIn = (PlugIn)Activator.CreateInstance(types.First(t => t.IsSubclassOf(typeof(PlugIn)) && !t.IsAbstract));
            lock (loaded)
                loaded.Add(plugIn);
            string error = null;
            if (plugIn.OnLoad(ref error) != LoadReturnCode.Success)
            {
                lock (loaded)
                    loaded.Remove(plugIn);
                RhinoApp.WriteLine($"Unable to load {assembly.GetName().Name}: {error}");
                return null;
            }
            foreach (var t in types.Where(t => t.IsSubclassOf(typeof(Command)) && !t.IsAbstract))
                Command.Register((Command)Activator.CreateInstance(t));
            return plugIn;
        }

        internal void Shutdown()
        {
            OnShutdown();
            lock (loaded)
                loaded.Remove(this);
        }

        internal bool CallShouldWriteDocument(FileWriteOptions o) => ShouldCallWriteDocument(o);
        internal void CallWriteDocument(RhinoDoc doc, BinaryArchiveWriter a, FileWriteOptions o) => WriteDocument(doc, a, o);
        internal void CallReadDocument(RhinoDoc doc, BinaryArchiveReader a, FileReadOptions o) => ReadDocument(doc, a, o);
    }
}
