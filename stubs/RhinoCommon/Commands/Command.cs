// Stand-in for the CAD host's command base class (RhinoCommon).
using System;
using System.Collections.Generic;

namespace Rhino.Commands
{
    public enum Result { Success, Cancel, Nothing, Failure }

    public enum RunMode { Interactive, Scripted }

    public abstract class Command
    {
        static readonly Dictionary<string, Command> commands = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);

        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        // The host's part: the command registry that RhinoApp.RunScript looks commands up in.
        internal static void Register(Command c)
        {
            lock (commands)
                commands[c.EnglishName] = c;
        }

        internal static Command Find(string englishName)
        {
            lock (commands)
                return commands.TryGetValue(englishName, out var c) ? c : null;
        }

        internal Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);
    }
}
