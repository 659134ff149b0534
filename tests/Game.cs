using System;
using SilverTheHedgehog.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SilverTheHedgehog.Tests
{
    /// <summary>The plug-in is loaded once per test run, as the start loads it, with all optional mods; each test starts from an empty scene.</summary>
    public abstract class Game : IDisposable
    {
        protected Game()
        {
            Host.Load(Host.optionalMods);
            Host.Clear();
        }

        public void Dispose() => Host.Clear();
    }
}
