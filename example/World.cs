// One player's running game in the host example: its own thread, engine state, Photon client,
// BepInEx folder, game save folder and its own copy of the plug-in assembly.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using StandIn.BepInEx;
using StandIn.Photon;
using StandIn.Unity;

namespace SkinTrade.Example
{
    public sealed class World : IDisposable
    {
        public readonly string Name;
        public readonly string Folder;
        public string BepInExRoot => Path.Combine(Folder, "BepInEx");
        public string SaveFolder => Path.Combine(Folder, "save");
        public EngineWorld Engine { get; private set; }
        public RoomClient Client { get; private set; }
        /// <summary>The plug-in's assembly as this world loaded it (null without the plug-in).</summary>
        public Assembly Plugin { get; private set; }
        public bool Alive => !_stopped;
        /// <summary>Runs on the world's thread before each frame (the host keeps the camera on its target).</summary>
        public Action BeforeFrame;

        private readonly BlockingCollection<Action> _work = new BlockingCollection<Action>();
        private readonly Thread _thread;
        private bool _stopped;

        private World(string name, string folder)
        {
            Name = name;
            Folder = folder;
            _thread = new Thread(Loop) { IsBackground = true, Name = "world " + name };
            _thread.Start();
        }

        /// <summary>Starts the player's game: engine, room, save, then (with the mod) BepInEx loads the plug-in.</summary>
        public static World Start(string name, string folder, bool modded, RoomServer room, Action<string> print, Action<World> setupGame)
        {
            var w = new World(name, folder);
            w.Run(() =>
            {
                LogSink.Listener = (level, source, message) => print(name + ": [" + level + "] " + message);
                Directory.CreateDirectory(w.SaveFolder);
                Directory.CreateDirectory(w.BepInExRoot);
                w.Engine = new EngineWorld(w.SaveFolder);
                w.Client = room.Join(name, "uid-" + name.ToLowerInvariant());
                w.Client.Bind();
                PluginLoader.SetRoot(w.BepInExRoot);
                setupGame(w);
                if (!modded) return;
                var pluginPath = Path.Combine(AppContext.BaseDirectory, "SkinTrade.dll");
                w.Plugin = new PluginContext(name).LoadFromAssemblyPath(pluginPath);
                PluginLoader.Load(w.Plugin, w.BepInExRoot);
            });
            return w;
        }

        /// <summary>Runs the action on this world's thread and waits for it.</summary>
        public void Run(Action action)
        {
            Exception error = null;
            using var done = new ManualResetEventSlim();
            _work.Add(() =>
            {
                try { action(); }
                catch (Exception e) { error = e; }
                finally { done.Set(); }
            });
            done.Wait();
            if (error != null) throw new InvalidOperationException(Name + ": " + error.GetBaseException().Message, error);
        }

        public T Run<T>(Func<T> f)
        {
            T result = default;
            Run(() => { result = f(); });
            return result;
        }

        /// <summary>One frame: the room's messages first, then the engine's frame.</summary>
        public void Frame(float dt) => Run(() =>
        {
            BeforeFrame?.Invoke();
            try { Client.DispatchIncoming(); }
            catch (Exception e) { Console.Error.WriteLine(Name + ": " + e); }
            Engine.Frame(dt);
        });

        /// <summary>The player leaves the room and the game stops.</summary>
        public void Stop()
        {
            if (_stopped) return;
            Run(() =>
            {
                Client.Leave();
                Engine.Shutdown();
                RoomClient.Unbind();
                LogSink.Listener = null;
            });
            _stopped = true;
            _work.CompleteAdding();
        }

        public void Dispose()
        {
            try { Stop(); } catch { }
        }

        private void Loop()
        {
            foreach (var a in _work.GetConsumingEnumerable()) a();
        }

        /// <summary>Each world gets its own copy of the plug-in; everything else is shared.</summary>
        private sealed class PluginContext : AssemblyLoadContext
        {
            public PluginContext(string name) : base("plugin " + name) { }
            protected override Assembly Load(AssemblyName name) => null;
        }
    }
}
