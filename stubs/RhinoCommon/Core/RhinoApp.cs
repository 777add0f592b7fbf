// Stand-in for RhinoCommon (Rhino is not rebuilt here): the application object, on the host's console and UI thread.
using Rhino.Commands;
using Rhino.StandIn;

namespace Rhino
{
    public static class RhinoApp
    {
        public static event EventHandler? Idle;

        public static Version Version { get; } = new Version(8, 0);

        public static IntPtr MainWindowHandle() => IntPtr.Zero;

        public static void WriteLine(string message) => Host.Write(message);

        /// <summary>Queues the delegate for the host's UI thread; it runs when the host loop drains the queue.</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args) =>
            Host.Post(() => method.DynamicInvoke(args));

        /// <summary>Runs "[-][_]Name [answer ...]": the command of that English name, the other words answering its prompts.</summary>
        public static bool RunScript(string script, bool echo)
        {
            var words = script.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return false;
            }

            var name = words[0].TrimStart('-', '_');

            var command = Command.Find(name);
            if (command == null)
            {
                WriteLine($"Unknown command: {name}");
                return false;
            }

            var outerAnswers = Host.SwapScriptedAnswers(new Queue<string>(words.Skip(1)));
            try
            {
                command.Run(RhinoDoc.ActiveDoc!, RunMode.Interactive);
            }
            finally
            {
                Host.SwapScriptedAnswers(outerAnswers);
            }

            return true;
        }

        internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
    }
}
