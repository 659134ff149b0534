using System.Linq;
using RoR2;
using SilverTheHedgehog.Components;
using SilverTheHedgehog.Example;
using SilverTheHedgehog.Modules;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace SilverTheHedgehog.Tests
{
    public class Scratch : Game
    {
        readonly ITestOutputHelper o;
        public Scratch(ITestOutputHelper o) { this.o = o; }
        [Fact]
        public void Debug()
        {
            var silver = Silver();
            foreach (var p in new[] { new Vector3(0f, 0f, 3f), new Vector3(2f, 0f, 3f) }) Hit(Enemy(p), silver, 1000f);
            Host.Step(2);
            Host.Step(1, Buttons.Special);
            Host.Step(30);
            var target = Enemy(new Vector3(0f, 0f, 25f));
            for (int i = 0; i < 6; i++) { Host.Step(8, Buttons.Secondary); o.WriteLine(Host.Describe() + " gathered=" + PsychicHoldController.CountGathered(silver)); }
            Host.Step(1);
            o.WriteLine(Host.Describe());
            o.WriteLine("balls " + Object.FindObjectsOfType<PsychicBallProjectile>().Length);
        }
    }
}
