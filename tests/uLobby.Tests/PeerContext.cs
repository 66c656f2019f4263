using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace uLobby.Tests
{
    /// <summary>
    /// One lobby, game server or client: its own copies of uLobby, the engine stand-in, uLink,
    /// uGameDB and this assembly, so each holds its own statics, as a separate process would.
    /// Code that runs inside is a static method of this assembly, called by type and name.
    /// </summary>
    public sealed class PeerContext : AssemblyLoadContext
    {
        static readonly string[] Isolated = { "uLobby", "UnityEngine", "uLink", "uGameDB", "uLobby.Tests" };

        public PeerContext(string name) : base(name)
        {
            Call(typeof(Remote), nameof(Remote.Init));
        }

        protected override Assembly Load(AssemblyName name)
        {
            return Isolated.Contains(name.Name) ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;
        }

        public object Call(Type type, string method, params object[] args)
        {
            Type inside = LoadFromAssemblyName(type.Assembly.GetName()).GetType(type.FullName, true);
            return inside.GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, BindingFlags.DoNotWrapExceptions, null, args, null);
        }

        public T Call<T>(Type type, string method, params object[] args)
        {
            return (T)Call(type, method, args);
        }

        public bool Saw(string text)
        {
            return Call<string[]>(typeof(Remote), nameof(Remote.Events)).Contains(text);
        }

        /// <summary>Runs frames in every context until the condition holds; fails after the timeout.</summary>
        public static void RunUntil(Func<bool> condition, double seconds, params PeerContext[] peers)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "condition not met in " + seconds + " s");
                RunFrames(1, peers);
                Thread.Sleep(2);
            }
        }

        public static void RunFrames(int count, params PeerContext[] peers)
        {
            for (int i = 0; i < count; i++)
            {
                foreach (PeerContext peer in peers)
                    peer.Call(typeof(Remote), nameof(Remote.Frame));
            }
        }

        public static void Quit(params PeerContext[] peers)
        {
            foreach (PeerContext peer in peers)
                peer.Call(typeof(Remote), nameof(Remote.Quit));
        }
    }
}
