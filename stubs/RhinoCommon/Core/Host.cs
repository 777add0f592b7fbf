// Stand-in for RhinoCommon (Rhino is not rebuilt here): stand-in-only entry points for what Rhino itself does around a plug-in.
using System.Collections.Concurrent;
using Rhino.Commands;
using Rhino.PlugIns;
using Rhino.UI;

namespace Rhino.StandIn
{
    /// <summary>
    /// The host's side, for the example host and for tests: loading a plug-in, the typed lines, the console, the UI thread.
    /// The UI thread is the one that called <see cref="ClaimUiThread"/>; if none did, the first queued delegate starts
    /// a background UI thread that drains the queue.
    /// </summary>
    public static class Host
    {
        private static readonly BlockingCollection<Action> Work = new();
        private static readonly object Gate = new();
        private static readonly object OutputGate = new();
        private static readonly List<PlugIn> Loaded = new();
        private static Thread? _uiThread;
        private static TextReader _input = Console.In;
        private static TextWriter _output = Console.Out;
        private static Task<string?>? _pendingRead;
        private static Queue<string> _scriptedAnswers = new();

        /// <summary>Where typed lines come from (standard input by default); tests set a StringReader.</summary>
        public static TextReader Input
        {
            get { lock (Gate) return _input; }
            set { lock (Gate) { _input = value; _pendingRead = null; } }
        }

        /// <summary>Where RhinoApp.WriteLine prints (standard output by default); tests set a StringWriter.</summary>
        public static TextWriter Output
        {
            get { lock (OutputGate) return _output; }
            set { lock (OutputGate) _output = value; }
        }

        public static bool IsUiThread => _uiThread == Thread.CurrentThread;

        /// <summary>Makes the calling thread the UI thread; it drains the queue whenever it waits in <see cref="ReadLine"/>.</summary>
        public static void ClaimUiThread()
        {
            lock (Gate)
            {
                if (_uiThread != null && _uiThread != Thread.CurrentThread)
                {
                    throw new InvalidOperationException("Another thread is already the UI thread.");
                }

                _uiThread = Thread.CurrentThread;
            }
        }

        /// <summary>Registers the plug-in's commands and calls its OnLoad, as Rhino does when loading it.</summary>
        public static LoadReturnCode Load(PlugIn plugIn)
        {
            Command.RegisterAll(plugIn);
            var errorMessage = string.Empty;
            var code = plugIn.Load(ref errorMessage);
            if (code != LoadReturnCode.Success)
            {
                RhinoApp.WriteLine($"Unable to load {plugIn.GetType().Name}: {errorMessage}");
                Command.UnregisterAll(plugIn);
                return code;
            }

            lock (Gate) Loaded.Add(plugIn);
            return code;
        }

        /// <summary>Calls OnShutdown of every loaded plug-in, last loaded first, and drops their commands.</summary>
        public static void Shutdown()
        {
            PlugIn[] plugIns;
            lock (Gate)
            {
                plugIns = Loaded.AsEnumerable().Reverse().ToArray();
                Loaded.Clear();
            }

            foreach (var plugIn in plugIns)
            {
                plugIn.Shutdown();
                Command.UnregisterAll(plugIn);
            }
        }

        public static void RaiseIdle() => RhinoApp.RaiseIdle();

        /// <summary>
        /// The next typed line (null at end of input); the words after a command name given to RunScript come first.
        /// On the UI thread, queued delegates run while it waits, so web requests are served meanwhile.
        /// </summary>
        public static string? ReadLine()
        {
            while (true)
            {
                Task<string?> read;
                lock (Gate)
                {
                    if (_scriptedAnswers.Count > 0)
                    {
                        return _scriptedAnswers.Dequeue();
                    }

                    read = _pendingRead ??= StartRead(_input);
                }

                if (IsUiThread)
                {
                    while (!read.IsCompleted)
                    {
                        Run(Work.Take());
                    }
                }
                else
                {
                    read.Wait();
                }

                lock (Gate)
                {
                    // A prompt opened by a delegate run meanwhile may have taken this line; then wait for the next one.
                    if (_pendingRead == read)
                    {
                        _pendingRead = null;
                        return read.Result;
                    }
                }
            }
        }

        internal static void Post(Action action)
        {
            lock (Gate)
            {
                if (_uiThread == null)
                {
                    _uiThread = new Thread(() =>
                    {
                        foreach (var queued in Work.GetConsumingEnumerable())
                        {
                            Run(queued);
                        }
                    })
                    { IsBackground = true, Name = "Rhino stand-in UI" };
                    _uiThread.Start();
                }
            }

            Work.Add(action);
        }

        internal static void Write(string message)
        {
            lock (OutputGate)
            {
                _output.WriteLine(message);
                _output.Flush();
            }
        }

        internal static Queue<string> SwapScriptedAnswers(Queue<string> answers)
        {
            lock (Gate)
            {
                var previous = _scriptedAnswers;
                _scriptedAnswers = answers;
                return previous;
            }
        }

        private static Task<string?> StartRead(TextReader reader)
        {
            var read = Task.Factory.StartNew(reader.ReadLine, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            // Wakes the UI thread, which waits on the queue.
            read.ContinueWith(_ => Work.Add(() => { }), TaskScheduler.Default);
            return read;
        }

        private static void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Write($"Error on the UI thread: {(ex.InnerException ?? ex).Message}");
            }
        }
    }
}
