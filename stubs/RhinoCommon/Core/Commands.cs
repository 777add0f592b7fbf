// Stand-in for RhinoCommon (Rhino is not rebuilt here): commands, found in a plug-in assembly and run by English name.
using System.Reflection;
using Rhino.PlugIns;

namespace Rhino.Commands
{
    public enum Result
    {
        Success,
        Cancel,
        Nothing,
        Failure,
    }

    public enum RunMode
    {
        Interactive,
    }

    [Flags]
    public enum Style
    {
        Hidden = 1,
        DoNotRepeat = 2,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CommandStyleAttribute : Attribute
    {
        public CommandStyleAttribute(Style styles)
        {
        }
    }

    public abstract class Command
    {
        private static readonly object Gate = new();
        private static readonly Dictionary<string, (PlugIn PlugIn, Command Command)> Registered = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>Rhino's own commands that the stand-in has: only those a user needs to make what the plug-in reads.</summary>
        private static readonly Dictionary<string, Command> BuiltIn = new(StringComparer.OrdinalIgnoreCase) { ["Layout"] = new LayoutCommand() };
        private static int _running;

        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        public static bool InCommand() => Volatile.Read(ref _running) > 0;

        internal Result Run(RhinoDoc doc, RunMode mode)
        {
            Interlocked.Increment(ref _running);
            try
            {
                return RunCommand(doc, mode);
            }
            finally
            {
                Interlocked.Decrement(ref _running);
            }
        }

        internal static Command? Find(string englishName)
        {
            lock (Gate)
            {
                return Registered.TryGetValue(englishName, out var entry) ? entry.Command : BuiltIn.GetValueOrDefault(englishName);
            }
        }

        /// <summary>
        /// Creates one instance of every command class in the plug-in's assembly, in order of full type name (so the
        /// outcome does not hang on the order files were compiled in); a later class with a taken name is reported and skipped.
        /// </summary>
        internal static void RegisterAll(PlugIn plugIn)
        {
            var types = plugIn.GetType().Assembly.GetTypes()
                .Where(t => t.IsSubclassOf(typeof(Command)) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
                .OrderBy(t => t.FullName, StringComparer.Ordinal);
            foreach (var type in types)
            {
                var command = (Command)Activator.CreateInstance(type)!;
                lock (Gate)
                {
                    if (Registered.TryGetValue(command.EnglishName, out var existing))
                    {
                        RhinoApp.WriteLine($"Command \"{command.EnglishName}\" in {type.FullName} was not registered: {existing.Command.GetType().FullName} already uses that name.");
                        continue;
                    }

                    Registered[command.EnglishName] = (plugIn, command);
                }
            }
        }

        internal static void UnregisterAll(PlugIn plugIn)
        {
            lock (Gate)
            {
                foreach (var name in Registered.Where(e => e.Value.PlugIn == plugIn).Select(e => e.Key).ToList())
                {
                    Registered.Remove(name);
                }
            }
        }
    }
}
