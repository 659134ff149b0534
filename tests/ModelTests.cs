/*
 * Checks what is drawn and heard rather than game rules: the rig's clip per state, footsteps,
 * turning the model toward a side shot, the lock-on reticle, skin parts and the super look and
 * reach. Each test spawns Silver through Game, drives Host's move, aim and buttons, steps frames
 * and then reads bones, renderers, components or skin parts under the model transform. The skin
 * test runs once per row, with one flag per skin telling which part set must be visible.
 */
using System.Linq;
using RoR2;
using SilverTheHedgehog.Components;
using SilverTheHedgehog.Example;
using SilverTheHedgehog.Modules;
using SilverTheHedgehog.Rig;
using UnityEngine;
using Xunit;

namespace SilverTheHedgehog.Tests
{
    public class ModelTests : Game
    {
        /// <summary>
        /// GetComponentsInChildren with true also searches inactive objects, and First throws when
        /// no bone has this name.
        /// </summary>
        static Transform Bone(CharacterBody body, string name) => body.modelLocator.modelTransform.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

        [Fact]
        public void TheRigPosesFromTheClipOfTheState()
        {
            var silver = Silver();
            var animator = SilverAnimator.Find(silver.modelLocator.modelTransform);
            var spine = Bone(silver, "Spine");
            // At spawn the base clip is idle; after 20 frames of moving forward it is walk and the
            // spine has turned by more than a degree, so the pose follows the clip.
            Assert.Equal("idle", animator.BaseClip);
            var idle = spine.localRotation;
            Host.move = Vector3.forward;
            Host.Step(20);
            Assert.Equal("walk", animator.BaseClip);
            Assert.True(Quaternion.Angle(idle, spine.localRotation) > 1f);
        }

        [Fact]
        public void FootstepsSoundOnlyWhileWalking()
        {
            var silver = Silver();
            var feet = silver.modelLocator.modelTransform.GetComponent<FootstepHandler>();
            // A footstep sent while standing still is not counted.
            feet.Footstep("FootL", null);
            Assert.Equal(0, feet.footstepCount);
            Host.move = Vector3.forward;
            Host.Step(20);
            int walking = feet.footstepCount;
            Assert.True(walking > 0);
            feet.Footstep("FootL", null);
            // Once walking has produced steps of its own, a footstep sent by hand adds exactly
            // one.
            Assert.Equal(walking + 1, feet.footstepCount);
        }

        [Fact]
        public void ASkillFiredToTheSideTurnsTheModel()
        {
            var silver = Silver();
            Host.aim = Vector3.right;
            Host.Step(1, Buttons.Secondary);
            Host.Step(15);
            // Firing Secondary to the right turns the model base to face right, within one degree,
            // 15 frames later.
            Assert.Equal(0f, Vector3.Angle(Vector3.right, silver.modelLocator.modelBaseTransform.forward), 1);
        }

        [Fact]
        public void TheHomingReticleClearsWhenSilverDies()
        {
            var silver = Silver();
            Enemy(new Vector3(0f, 0f, 20f));
            Host.Step(10);
            // One enemy 20 units ahead gives exactly one reticle after ten frames, and Silver's
            // death removes it.
            Assert.Single(Object.FindObjectsOfType<HedgehogUtils.LockOnIndicator>());
            Hit(silver, null, 10000f);
            Host.Step(10);
            Assert.Empty(Object.FindObjectsOfType<HedgehogUtils.LockOnIndicator>());
        }

        [Theory]
        [InlineData("Default", 0, 0, 0)]
        [InlineData("Future", 1, 0, 0)]
        [InlineData("Venice", 0, 1, 0)]
        [InlineData("Metal", 0, 0, 1)]
        public void EachSkinShowsItsOwnParts(string skin, int future, int venice, int metal)
        {
            var model = Silver(skin).modelLocator.modelTransform.gameObject;
            // Each skin turns on only its own part set; the hidden parts are all off for Future
            // and Metal, and Future must also carry a SilverCape.
            Assert.Equal(future > 0, SilverFuture.Parts(model).Any(p => p.activeInHierarchy));
            Assert.Equal(venice > 0, SilverVenice.Parts(model).Any(p => p.activeInHierarchy));
            Assert.Equal(metal > 0, SilverMetal.Parts(model).Any(p => p.activeInHierarchy));
            Assert.Equal(future > 0 || metal > 0, SilverFuture.HiddenParts(model).All(p => !p.activeInHierarchy));
            if (future > 0) Assert.True(model.GetComponentInChildren<SilverCape>());
        }

        [Fact]
        public void SuperWearsGoldAndReachesFarther()
        {
            var silver = Silver();
            // The renderers are gathered before super form so the same ones are checked after both
            // switches.
            var renderers = silver.modelLocator.modelTransform.GetComponentsInChildren<SkinnedMeshRenderer>();
            silver.AddBuff(HedgehogUtils.Buffs.superFormBuff);
            Host.Step(2);
            // Every renderer's material name ends in _Super while the buff is on, and none
            // contains it two frames after the buff is removed.
            Assert.All(renderers, r => Assert.EndsWith("_Super", r.sharedMaterial.name));
            Assert.Equal(StaticValues.superGrabRangeMultiplier, SuperSilver.GrabRange(silver));
            Assert.True(PsychicProjectiles.For(silver).isSuper);
            silver.RemoveBuff(HedgehogUtils.Buffs.superFormBuff);
            Host.Step(2);
            Assert.All(renderers, r => Assert.DoesNotContain("_Super", r.sharedMaterial.name));
        }

        [Fact]
        public void LaunchesBySuperSilverHome()
        {
            var silver = Silver();
            silver.AddBuff(HedgehogUtils.Buffs.superFormBuff);
            var enemy = Enemy(new Vector3(0f, 0f, 3f));
            Hit(enemy, silver, 1000f);
            Host.Step(2);
            Host.Step(1, Buttons.Special);
            Host.Step(20);
            // The target stands twelve units to the side, so a straight throw along the aim would
            // miss it.
            var target = Enemy(new Vector3(12f, 0f, 20f));
            Host.Step(1, Buttons.Secondary);
            Host.Step(15);
            var launch = Object.FindObjectsOfType<HedgehogUtils.Launch.LaunchProjectileController>().Single();
            Host.Step(5);
            // Five frames after the launch appears, its movement points within five degrees of the
            // target's centre.
            Assert.True(Vector3.Angle(launch.movementVector, target.corePosition - launch.transform.position) < 5f);
        }
    }
}
