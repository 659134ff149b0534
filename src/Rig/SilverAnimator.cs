/*
 * Poses the rig's bones each frame from SilverModelData clips, without running Unity Animator
 * clips. LateUpdate reads the body's velocity, buffs and state machine, picks a base clip through
 * ChooseBase or ChooseDeath, and advances the base and skill layers. It samples each layer fresh
 * off the rest pose and blends the skill onto the upper body only. Quill, super-form, boost-tilt,
 * head-scale and metal adjustments are then applied to the same pose, which is written to the
 * bones before the ground lean acts on the hips. Nothing runs until Setup succeeds, which needs
 * Bind to supply one transform per loaded node.
 */
using RoR2;
using UnityEngine;

namespace SilverTheHedgehog.Rig
{
    // Drives the rig bones with the animations from silver_p06.bin. Body clips
    // crossfade like the original controller; quills play as an override layer
    // and are lifted on the upper body when quills are down.
    public class SilverAnimator : MonoBehaviour
    {
        /// <summary>
        /// Playback rates passed to SetBase. In ChooseBase the walk rate is further scaled by how
        /// fast the body moves against its moveSpeed. The apex rate plays a non-looping clip at
        /// 3.5x, so it reaches its end quickly at the top of a jump.
        /// </summary>
        private const float walkSpeed = 1.35f;
        private const float runSpeed = 0.75f;
        private const float boostSpeed = 0.75f;
        private const float apexSpeed = 3.5f;

        // dying
        private const float deathAirSpeed = 1.35f;
        /// <summary>
        /// death_ground starts at 2x from SetBase, then ChooseDeath sets it to deathFlipSpeed every
        /// frame until its clip time passes deathFlipEnd, and to deathGroundSpeed after that.
        /// </summary>
        private const float deathGroundSpeed = 2f;
        private const float deathStartSpeed = 2f;
        private const float deathFlipSpeed = 3.5f;
        private const float deathFlipEnd = 2.3f;
        /// <summary>
        /// Seconds of plain idle before the one-shot idle_act clip plays; the timer only counts
        /// while no skill is active.
        /// </summary>
        private const float idleActAfter = 10f;

        // primary skill - energy gather, hold, fire, let go
        private const float primaryHoldStart = 0.16f;
        /// <summary>
        /// Clip-time window the held primary ping-pongs in. Advance moves through it at
        /// primaryHoldSpeed rather than the layer speed, so 0.16..0.23 takes 0.07 / 0.4 = 0.175 s
        /// each way.
        /// </summary>
        private const float primaryHoldEnd = 0.23f;
        private const float primaryHoldSpeed = 0.4f;
        /// <summary>
        /// A release before this clip time rushes the layer up to it, so the firing frame is always
        /// played. After that the pose is held at primaryLingerTime for primaryLinger seconds, and
        /// then the skill stops by itself.
        /// </summary>
        private const float primaryFireTime = 0.5f;
        private const float slapHoldTime = 0.45f;
        private const float primaryLingerTime = 0.56f;
        private const float primaryLinger = 0.6f;
        /// <summary>
        /// Second ping-pong window. It is used when the primary is pressed again after its clip
        /// time has reached ballThrowStart.
        /// </summary>
        private const float primarySpamStart = 0.44f;
        private const float primarySpamEnd = 0.47f;
        private const float throwStartSpeed = 1.5f;
        private const float throwEndSpeed = 1.7f;
        private const float ballThrowStart = 0.4f;
        /// <summary>
        /// Doubles as the clip time a repeated charge jumps back to, the default skill crossfade,
        /// and the divisor of the release rush speed.
        /// </summary>
        private const float primaryRestartTime = 0.08f;

        // cutscene: transforming in and paused facing the camera
        private const float selectSpeed = 1.5f;
        private const float hoverSpeed = 1.5f;

        // footstep plays at these points of the walk cycle
        private const float stepRight = 0.1875f;
        /// <summary>
        /// These are fractions of the walk clip's length, and Crossed tests them against the
        /// normalised play position before and after each step.
        /// </summary>
        private const float stepLeft = 0.6875f;
        /// <summary>
        /// Seconds into select_s after which the cutscene aura and quill lift switch on.
        /// </summary>
        private const float selectAuraTime = 2.5f;
        /// <summary>
        /// Used both as the end value of the overlay's alpha curve and as its duration in
        /// DisplayOverlay.
        /// </summary>
        private const float displayAuraStrength = 0.5f;

        /// <summary>
        /// Indexed by model node. Setup refuses to run unless the length equals
        /// SilverModelData.nodes.Length, and null entries are skipped when the pose is written.
        /// </summary>
        [HideInInspector] public Transform[] bones; // bone transform per node, set by RigModel
        private int count;
        /// <summary>
        /// Node indices found by name in Setup. Each is -1 when the model lacks that bone, and
        /// every consumer checks for that before use.
        /// </summary>
        private int spineNode = -1;
        private int spineParent = -1;
        private int hipsNode = -1;
        private int headNode = -1;

        /// <summary>
        /// Set once Setup has built the pose buffers. LateUpdate and OnEnable do nothing until
        /// then.
        /// </summary>
        private bool ready;
        /// <summary>
        /// rest holds each node's local transform as stored in the model data. bufA, bufB and bufC
        /// are scratch poses for crossfades and overlays, and final is the pose written to the
        /// bones each frame.
        /// </summary>
        private Pose rest;
        private Pose bufA, bufB, bufC, final;
        /// <summary>
        /// upperBody marks Spine and every node below it, which are the only bones a skill layer
        /// moves. quillBones marks every node the quills clip has a channel for.
        /// </summary>
        private bool[] upperBody;
        private bool[] quillBones;

        private const float headScale = 1.14f;

        // playing animations
        private float baseFade = 1f;
        /// <summary>
        /// baseFade runs from 0 (showing basePrev) to 1 (showing baseCur), rising over baseFadeTime
        /// seconds in UpdateBase.
        /// </summary>
        private float baseFadeTime = 0.15f;
        /// <summary>
        /// skillFade crossfades skillPrev into skillCur at the rate set by fadeInTime. skillFadeOut
        /// is how long the whole skill layer takes to fade once StopSkill clears skillActive.
        /// </summary>
        private float skillFade = 1f;
        private float skillFadeOut = 0.2f;
        /// <summary>
        /// Child names handed to the footstep handler. Start swaps in ToeR or ToeL when the
        /// ChildLocator has no foot entry.
        /// </summary>
        private string footR = "FootR", footL = "FootL";
        private float fadeInTime = 0.1f;
        private const float boostTiltMax = 50f;
        /// <summary>
        /// baseCur and basePrev are the body clips being crossfaded. skillCur and skillPrev are the
        /// same pair for the skill layer.
        /// </summary>
        private Layer baseCur, basePrev, skillCur, skillPrev;
        private float skillWeight;     // 0..1 blend of the skill layer onto the body
        private bool skillActive;
        private float lowerWeight;
        /// <summary>
        /// Looping quills layer, built only if the model has a quills clip. quillWeight (0..1)
        /// blends it over quillBones alone.
        /// </summary>
        private Layer quills;
        private float quillWeight;

        private CharacterBody body;
        private Transform rigTransform;
        private Camera displayCamera;
        /// <summary>
        /// Countdown in seconds until the next search for a camera while none is usable.
        /// </summary>
        private float cameraSearch;
        private FootstepHandler footsteps;
        /// <summary>
        /// True when no CharacterBody is found. Such a model plays the select clips and aura, and
        /// faces the camera.
        /// </summary>
        private bool isDisplay;

        /// <summary>
        /// Previous body position for the finite-difference velocity. hasLastPosition is cleared on
        /// restart so the first sample after a gap is skipped.
        /// </summary>
        private Vector3 lastPosition;
        private bool hasLastPosition;
        private Vector3 velocity;

        private enum AirPhase { None, Rising, Apex, Falling }
        private AirPhase airPhase;
        private float airTime;
        private float apexTime;
        private float idleTime;

        private bool dead;

        private enum DeathPhase { Start, Air, Ground }
        private DeathPhase deathPhase;

        /// <summary>
        /// Which skill gesture the layer is in. The release methods check it, so a release without
        /// its matching start does nothing, except the knife, which starts itself.
        /// </summary>
        private enum SkillKind { None, Primary, Slap, Throw, Ball, Release, Knife }
        private SkillKind skillKind;
        private TemporaryOverlayInstance displayOutline, displayGlow;
        private uint displayAuraSoundId;
        private bool displayAuraSoundOn;

        /// <summary>
        /// Knife clip times. Playback starts at knifeTapStart and ping-pongs from knifeHoldStart
        /// while held. On release it is rushed to knifeStrikeTime, and it is stopped at
        /// knifeStopAt.
        /// </summary>
        private const float knifeTapStart = 0.3f;
        private const float knifeHoldStart = 0.38f;
        private const float knifeHoldEnd = 0.5f;
        private const float knifeStrikeTime = 0.72f;
        private const float knifeStopAt = 1.05f;

        // cutscene
        private const float transformDuration = 2.4f;
        /// <summary>
        /// Cached "Body" state machine, found lazily and shared by IsFrozen, IsBoostIdle and
        /// IsTransforming.
        /// </summary>
        private EntityStateMachine bodyMachine;
        /// <summary>
        /// All filled once by IsMetal: the marker transform, the nodes shrunk to almost nothing,
        /// the Hair nodes held rigid, and the idle pose those rigid nodes copy.
        /// </summary>
        private Transform metalMarker;
        private bool metalLooked;
        private int[] metalHiddenQuills;
        private int[] metalRigidQuills;
        private Pose metalQuillPose;
        // wind streams the model's own hair curve loops along, so the loops ride
        // the root's twist and gather before they straighten out
        private const float metalWindRoot = 30f;
        private const float metalWindTip = 20f;

        // super form spreads the quills out while it lasts
        private float superWeight;
        /// <summary>
        /// Parallel arrays built on first use by SetupSuperQuills. Each node index is paired with
        /// the share of its angle it turns toward the aim, and superHeadNode bounds the hook
        /// chains.
        /// </summary>
        private int[] superQuillNodes;
        private float[] superQuillAmounts, superHookAmounts;
        private int[] superHookNodes;
        private int superHeadNode = -1;

        // the body leans forward along the direction of travel while boosting,
        // so the run is dived into instead of held upright
        private float boostTiltWeight;
        /// <summary>
        /// Pitch in degrees derived from velocity. It is updated every frame even when not
        /// boosting, so it is already current when a boost begins.
        /// </summary>
        private float boostPitch;

        // eases the ground lean in while lying dead on the ground
        private float leanWeight;

        /// <summary>
        /// Null until the first SetBase has succeeded.
        /// </summary>
        public string BaseClip => baseCur == null ? null : baseCur.clip.name;

        /// <summary>
        /// Must be given a node-ordered transform array before Setup can succeed.
        /// </summary>
        public void Bind(Transform[] rigBones) => bones = rigBones;

        /// <summary>
        /// When the component is added at runtime, Awake runs inside AddComponent, so bones bound
        /// afterwards are only picked up by the Setup call in Start.
        /// </summary>
        void Awake() => Setup();

        /// <summary>
        /// Returns without setting ready if bones are missing, the model data has not loaded, or
        /// the bone count differs from the node count, so a later call can try again. rest is
        /// filled from each node's stored transform.
        /// </summary>
        private void Setup()
        {
            if (ready || bones == null || !SilverModelData.loaded || SilverModelData.nodes == null || bones.Length != SilverModelData.nodes.Length) return;
            count = bones.Length;
            rest = new Pose(count);
            bufA = new Pose(count);
            bufB = new Pose(count);
            bufC = new Pose(count);
            final = new Pose(count);
            var nodes = SilverModelData.nodes;
            for (int i = 0; i < count; i++)
            {
                rest.r[i] = nodes[i].rot;
                rest.p[i] = nodes[i].pos;
                rest.s[i] = nodes[i].scale;
            }
            headNode = SilverModelData.FindNode("Head");
            upperBody = new bool[count];
            int spine = SilverModelData.FindNode("Spine");
            spineNode = spine;
            spineParent = spine >= 0 ? nodes[spine].parent : -1;
            hipsNode = SilverModelData.FindNode("Hips");
            // Walks each node's parent chain up to the root, and a node is upper body when Spine
            // is on that chain (itself included). Without a Spine node, spine is -1, which never
            // matches, so nothing is marked and skills move no bones.
            for (int i = 0; i < count; i++)
            {
                int n = i;
                while (n >= 0)
                {
                    if (n == spine) { upperBody[i] = true; break; }
                    n = nodes[n].parent;
                }
            }
            quillBones = new bool[count];
            SilverModelData.Clip quillClip;
            // Without a quills clip, quills stays null and LateUpdate skips the quill overlay
            // entirely.
            if (SilverModelData.clips.TryGetValue("quills", out quillClip))
            {
                foreach (var ch in quillClip.channels) quillBones[ch.node] = true;
                quills = new Layer { clip = quillClip, loop = true };
            }
            ready = true;
        }

        void Start()
        {
            Setup();
            var model = GetComponent<CharacterModel>();
            body = model ? model.body : null;
            if (!body) body = GetComponentInParent<CharacterBody>();
            // No body found directly or above means this is a cutscene or display copy.
            isDisplay = !body;
            rigTransform = transform.Find("SilverRig");
            // the rig doesn't run Animator clips, so keep its Animators from
            // firing clip events
            foreach (var animator in GetComponentsInChildren<Animator>(true)) animator.fireEvents = false;
            footsteps = GetComponentInChildren<FootstepHandler>(true);
            if (!footsteps) footsteps = GetComponentInParent<FootstepHandler>();
            var locator = GetComponent<ChildLocator>();
            if (locator)
            {
                // Falls back to the toe children when the locator has no foot entry.
                footR = locator.FindChild("FootR") ? "FootR" : "ToeR";
                footL = locator.FindChild("FootL") ? "FootL" : "ToeL";
            }
            Restart();
        }

        void OnEnable()
        {
            // Re-enabling restarts from idle or select_s. Before Setup there is nothing to
            // restart.
            if (ready) Restart();
        }

        private void UpdateDisplayAura(float dt)
        {
            // The aura shows through the whole select_l loop, and in select_s once its clip time
            // passes selectAuraTime.
            bool aura = baseCur != null && (baseCur.clip.name == "select_l" || (baseCur.clip.name == "select_s" && baseCur.time >= selectAuraTime));
            // Raises or drops the quill lift at 3 per second, so a full change takes about 0.33 s.
            quillWeight = Mathf.MoveTowards(quillWeight, aura ? 1f : 0f, dt * 3f);
            // The outline and sound are created once per aura and are only removed by
            // ClearDisplayAura, which lets the next restart create them again.
            if (aura && displayOutline == null)
            {
                var model = GetComponent<CharacterModel>();
                if (model) displayOutline = DisplayOverlay(model, Modules.Assets.PsychicStrongOutline);
                if (!displayAuraSoundOn)
                {
                    displayAuraSoundOn = true;
                    displayAuraSoundId = Util.PlaySound("Play_silver_psych_on", gameObject);
                }
            }
        }

        // a cutscene model has nothing to reset its own overlays, so last
        // scene's aura would otherwise linger into the next run
        private static TemporaryOverlayInstance DisplayOverlay(CharacterModel model, Material material)
        {
            if (!material) return null;
            // The alpha curve ramps from 0 to displayAuraStrength over a duration of the same
            // value. The instance is returned so ClearDisplayAura can destroy it later.
            var overlay = TemporaryOverlayManager.AddOverlay(model.gameObject);
            overlay.originalMaterial = material;
            overlay.destroyComponentOnEnd = false;
            overlay.inspectorCharacterModel = model;
            overlay.transmit = false;
            overlay.animateShaderAlpha = true;
            overlay.alphaCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, displayAuraStrength);
            overlay.duration = displayAuraStrength;
            overlay.Start();
            return overlay;
        }

        private void StopDisplayAuraSound()
        {
            displayAuraSoundOn = false;
            // An id of 0 means no sound is stored, so there is nothing to stop.
            if (displayAuraSoundId != 0u)
            {
                AkSoundEngine.StopPlayingID(displayAuraSoundId);
                displayAuraSoundId = 0u;
            }
        }

        private void ClearDisplayAura()
        {
            StopDisplayAuraSound();
            if (displayOutline != null) { displayOutline.Destroy(); displayOutline = null; }
            if (displayGlow != null) { displayGlow.Destroy(); displayGlow = null; }
            quillWeight = 0f;
        }

        void OnDisable()
        {
            ClearDisplayAura();
        }

        private void Restart()
        {
            // Drops every layer with no crossfade, because SetBase with no basePrev shows the new
            // clip at full weight at once. It also clears the dead flag and position history, so
            // velocity isn't computed across the gap.
            ClearDisplayAura();
            baseCur = null;
            basePrev = null;
            skillCur = null;
            skillPrev = null;
            skillWeight = 0f;
            skillActive = false;
            skillKind = SkillKind.None;
            dead = false;
            hasLastPosition = false;
            if (isDisplay)
            {
                // paused with quills still first - the game waits for the load animation
                SetBase("select_s", selectSpeed, false, 0f);
                if (baseCur != null)
                {
                    // When select_s finishes, UpdateBase swaps in select_l looping, at speed 1
                    // with a 0.25 s fade.
                    baseCur.next = "select_l";
                    baseCur.nextLoop = true;
                }
            }
            else
            {
                SetBase("idle", 1f, true, 0f);
            }
        }

        // logbook previews render the rig under a copy of the model, where the
        // animator is off the body
        public static SilverAnimator Find(Transform modelTransform)
        {
            var animator = modelTransform ? modelTransform.GetComponent<SilverAnimator>() : null;
            // Turns a destroyed component, which Unity compares equal to null, into a real null
            // for callers.
            return animator ? animator : null;
        }

        public void PrimaryStart()
        {
            // charging again after a hold resumes the gather instead of replaying it
            bool charged = skillActive && skillCur != null && skillCur.clip.name == "primary";
            // A press after the held gather has passed clip time ballThrowStart goes to the
            // 0.44..0.47 spam loop instead of the hold.
            bool superSpam = charged && skillCur.time >= ballThrowStart;
            // Crossfades from the old primary layer when it still has weight. A fresh press fades
            // in over 0.08 s and starts at time 0, playing the windup before the hold window.
            var layer = PlaySkill("primary", 1f, false, charged ? 0.1f : primaryRestartTime);
            if (layer != null)
            {
                if (superSpam)
                {
                    // the held wrist shot loops back and spits again
                    layer.time = primarySpamStart;
                    layer.pingA = primarySpamStart;
                    layer.pingB = primarySpamEnd;
                }
                else
                {
                    // A repeated press below 0.4 skips the windup by jumping to 0.08. A fresh
                    // press keeps time 0 and runs into the hold at 0.16.
                    if (charged) layer.time = primaryRestartTime;
                    layer.pingA = primaryHoldStart;
                    layer.pingB = primaryHoldEnd;
                }
                skillKind = SkillKind.Primary;
            }
        }

        public void PrimaryRelease()
        {
            // Only acts on a primary in hold or spam; both have kind Primary.
            if (skillKind != SkillKind.Primary || skillCur == null) return;
            skillKind = SkillKind.Release;
            // Clearing pingA and pinging lets Advance run the clip forward again at speed 1.
            skillCur.pingA = -1f;
            skillCur.pinging = false;
            skillCur.speed = 1f;
            // Holds at 0.56 for 0.6 s. Advance then sets holdDone and UpdateSkill stops the skill.
            skillCur.holdAt = primaryLingerTime;
            skillCur.holdFor = primaryLinger;
            if (skillCur.time < primaryFireTime)
            {
                // short taps still throw the rings
                skillCur.rushUntil = primaryFireTime;
                // Example: a release at 0.2 gives (0.5 - 0.2) / 0.08 = 3.75, which is raised to
                // the 4x floor. A release at 0.1 gives 5x. Either way the gap to the firing frame
                // closes within 0.08 s.
                skillCur.rushSpeed = Mathf.Max(4f, (primaryFireTime - skillCur.time) / primaryRestartTime);
            }
        }

        public void KnifeStart()
        {
            var layer = PlaySkill("knife", 1f, false, primaryRestartTime);
            if (layer != null)
            {
                // Starts past the clip's opening at 0.3 and ping-pongs between 0.38 and 0.5 while
                // held.
                layer.time = knifeTapStart;
                layer.pingA = knifeHoldStart;
                layer.pingB = 0.5f;
                skillKind = SkillKind.Knife;
            }
        }

        public void KnifeRelease()
        {
            // A release with no knife layer playing, such as a tap, starts one first so the strike
            // still plays. The second check covers PlaySkill refusing while dead or not ready.
            if (skillKind != SkillKind.Knife || skillCur == null || skillCur.clip.name != "knife") KnifeStart();
            if (skillKind != SkillKind.Knife || skillCur == null) return;
            skillKind = SkillKind.Release;
            skillCur.pingA = -1f;
            skillCur.pinging = false;
            // Plays out at 1.2x and is stopped at 1.05 instead of the clip end. Released straight
            // from the 0.3 start, the rush runs at (0.72 - 0.3) / 0.07 = 6x.
            skillCur.speed = 1.2f;
            skillCur.stopAt = knifeStopAt;
            if (skillCur.time < knifeStrikeTime)
            {
                skillCur.rushUntil = knifeStrikeTime;
                skillCur.rushSpeed = Mathf.Max(4f, (knifeStrikeTime - skillCur.time) / 0.07f);
            }
        }

        public void SlapCharge()
        {
            // Wind-up at 1.5x. When it finishes, UpdateSkill swaps in throw_l looping at the
            // default nextSpeed of 1.
            var layer = PlaySkill("throw_s", 1.5f, false, primaryRestartTime);
            if (layer != null)
            {
                layer.next = "throw_l";
                layer.nextLoop = true;
                skillKind = SkillKind.Slap;
            }
        }

        public void SlapFire()
        {
            // Kind Release stops ThrowRelease and PrimaryRelease from acting on this layer. It
            // stops itself when throw_e finishes.
            if (PlaySkill("throw_e", 1.7f, false, 0.05f) != null) skillKind = SkillKind.Release;
        }

        public void ThrowStart()
        {
            // Same clips as SlapCharge, but kind Throw, so ThrowGather and ThrowRelease respond to
            // it.
            var layer = PlaySkill("throw_s", 1.5f, false, primaryRestartTime);
            if (layer != null)
            {
                layer.next = "throw_l";
                layer.nextLoop = true;
                skillKind = SkillKind.Throw;
            }
        }

        public void ThrowGather()
        {
            // Repeated gather calls are ignored while already gathering, so ball_s isn't
            // restarted.
            if (skillKind == SkillKind.Ball) return;
            var layer = PlaySkill("ball_s", 1f, false, 0.12f);
            if (layer != null)
            {
                layer.next = "ball_l";
                layer.nextLoop = true;
                skillKind = SkillKind.Ball;
            }
        }

        public void ThrowRelease()
        {
            // Ends a ball gather with ball_e or a plain throw with throw_e. Any other kind returns
            // without touching the layer.
            if (skillKind == SkillKind.Ball)
            {
                var layer = PlaySkill("ball_e", 1f, false, 0.06f);
                if (layer != null) layer.time = 0.4f; // skip the hand hanging at the start
            }
            else if (skillKind == SkillKind.Throw)
            {
                PlaySkill("throw_e", throwEndSpeed, false, 0.06f);
            }
            else return;
            skillKind = SkillKind.Release;
        }

        public void StopSkill(float fadeOut = 0.2f)
        {
            // The layer isn't dropped here. UpdateSkill keeps advancing it while skillWeight fades
            // to zero over fadeOut seconds, then clears it.
            skillActive = false;
            skillFadeOut = fadeOut;
            skillKind = SkillKind.None;
        }

        // meant to be called every frame of a Die state, so a death that
        // starts airborne can check back in once the body is actually down.
        // feet on the ground is ground, whatever Grounded was before that.
        public static bool IsGroundedForDeath(CharacterBody body)
        {
            // Having no body counts as grounded. Otherwise it uses the motor flag, then a ray of
            // 0.6 (the primaryLinger value) down from 0.3 above the feet, which hits world
            // geometry only and ignores triggers.
            if (!body) return true;
            if (body.characterMotor && body.characterMotor.isGrounded) return true;
            return Physics.Raycast(body.footPosition + Vector3.up * 0.3f, Vector3.down, primaryLinger, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Returns null for unknown names. SetBase and PlaySkill treat that as "play nothing".
        /// </summary>
        private static SilverModelData.Clip Clip(string name)
        {
            SilverModelData.Clip c;
            SilverModelData.clips.TryGetValue(name, out c);
            return c;
        }

        private void SetBase(string name, float speed, bool loop, float fade)
        {
            var clip = Clip(name);
            if (clip == null) return;
            // called every frame by ChooseBase alongside footstep cadence,
            // so this can be hit constantly — don't restart the clip each
            // time we are already holding it
            if (baseCur != null && baseCur.clip == clip)
            {
                // Only the speed follows, which is how the walk rate tracks velocity frame to
                // frame without the clip restarting.
                baseCur.speed = speed;
                return;
            }
            // A switch during a running crossfade makes the clip that was fading in the new
            // basePrev, and the older one is dropped.
            basePrev = baseCur;
            baseCur = new Layer { clip = clip, speed = speed, loop = loop };
            baseFadeTime = fade;
            // With no previous clip or a zero fade, the new clip shows at full weight at once.
            baseFade = basePrev == null || fade <= 0f ? 1f : 0f;
        }

        private Layer PlaySkill(string name, float speed, bool loop, float fade)
        {
            // Returns null before Setup, while dead, or for an unknown clip. Callers then leave
            // skillKind alone.
            if (!ready || dead) return null;
            var clip = Clip(name);
            if (clip == null) return null;
            var layer = new Layer { clip = clip, speed = speed, loop = loop };
            // Crossfades from the current skill only while it is still visibly blended in.
            // Otherwise the new layer starts alone and skillWeight ramps from wherever it stands.
            if (skillWeight > 0.01f && skillCur != null)
            {
                skillPrev = skillCur;
                skillFade = 0f;
            }
            else
            {
                skillPrev = null;
                skillFade = 1f;
            }
            skillCur = layer;
            skillActive = true;
            skillFadeOut = 0.2f;
            // fadeInTime drives both skillWeight's ramp and skillPrev's crossfade in UpdateSkill.
            // The 0.01 floor keeps dt / fadeInTime finite.
            fadeInTime = Mathf.Max(0.01f, fade);
            return layer;
        }

        /// <summary>
        /// Moves a layer's clip time by dt, honouring a hold point first, then a ping-pong window,
        /// then a rush. After that it wraps looping layers, or clamps the rest at the end and sets
        /// finished. age always counts real seconds, whatever the speed.
        /// </summary>
        private static void Advance(Layer layer, float dt)
        {
            if (layer == null) return;
            layer.age += dt;
            float length = layer.clip.length;
            // The hold waits until any rush has ended, and it pins time back to holdAt even if the
            // last step overshot.
            if (layer.holdAt >= 0f && layer.time >= layer.holdAt && layer.rushUntil < 0f)
            {
                // waited out in place for a while, then let go on its own
                layer.time = layer.holdAt;
                layer.holdAge += dt;
                if (layer.holdAge >= layer.holdFor) layer.holdDone = true;
                return;
            }
            else if (layer.pingA >= 0f && !layer.pinging && layer.time >= layer.pingA)
            {
                layer.pinging = true;
                layer.pingDir = 1;
            }
            if (layer.pinging)
            {
                layer.time += dt * primaryHoldSpeed * layer.pingDir;
                if (layer.time >= layer.pingB)
                {
                    layer.time = layer.pingB;
                    layer.pingDir = -1;
                }
                else if (layer.time <= layer.pingA)
                {
                    layer.time = layer.pingA;
                    layer.pingDir = 1;
                }
                return;
            }
            float speed = layer.speed;
            // rushUntil is cleared on the first step that starts at or past it, so that step and
            // later ones use the normal speed.
            if (layer.rushUntil >= 0f)
            {
                if (layer.time < layer.rushUntil) speed = layer.rushSpeed;
                else layer.rushUntil = -1f;
            }
            layer.time += dt * speed;
            if (layer.loop)
            {
                // A zero-length looping clip leaves time unwrapped.
                if (length > 0f) layer.time %= length;
            }
            else if (layer.time >= length)
            {
                layer.time = length;
                layer.finished = true;
            }
        }

        /// <summary>
        /// Writes only the bones the clip has channels for and leaves the rest of the pose
        /// untouched. Callers decide what that rest is: the rest pose in SampleFresh, or the
        /// current final pose for the quills.
        /// </summary>
        private static void Sample(Layer layer, Pose pose)
        {
            var clip = layer.clip;
            float f;
            int i0, i1;
            float frac;
            // Looping clips spread their frames over the whole length and interpolate the last
            // frame back into frame 0. For example, 30 frames over 1 s at 0.99 s gives f = 29.7,
            // blending frame 29 into frame 0 by 0.7. The clip's own loop flag decides this, not
            // the layer's.
            if (clip.loop)
            {
                f = clip.length > 0f ? layer.time / clip.length * clip.frames : 0f;
                f %= clip.frames;
                if (f < 0f) f += clip.frames;
                i0 = (int)f;
                frac = f - i0;
                i0 = Mathf.Clamp(i0, 0, clip.frames - 1);
                i1 = (i0 + 1) % clip.frames;
            }
            else
            {
                // Non-looping clips map 0..length onto frames 0..frames-1, so the end lands
                // exactly on the last frame. For example, 31 frames over 1 s at 0.5 s gives frame
                // 15 with no blend.
                f = clip.length > 0f ? Mathf.Clamp01(layer.time / clip.length) * (clip.frames - 1) : 0f;
                i0 = Mathf.Clamp((int)f, 0, Mathf.Max(0, clip.frames - 1));
                frac = f - i0;
                i1 = Mathf.Min(i0 + 1, clip.frames - 1);
            }
            foreach (var ch in clip.channels)
            {
                var data = ch.data;
                // A channel with one key holds it throughout. A channel with fewer keys than the
                // clip has frames clamps to its last key.
                int a = ch.count > 1 ? Mathf.Min(i0, ch.count - 1) : 0;
                int b = ch.count > 1 ? Mathf.Min(i1, ch.count - 1) : 0;
                if (ch.type == SilverModelData.ChannelType.Rotation)
                {
                    // Rotation keys are four floats in x, y, z, w order; position and scale keys
                    // are three.
                    var rot = new Quaternion(data[a * 4], data[a * 4 + 1], data[a * 4 + 2], data[a * 4 + 3]);
                    if (a != b)
                    {
                        var next = new Quaternion(data[b * 4], data[b * 4 + 1], data[b * 4 + 2], data[b * 4 + 3]);
                        rot = Quaternion.Slerp(rot, next, frac);
                    }
                    pose.r[ch.node] = rot;
                }
                else
                {
                    var v = new Vector3(data[a * 3], data[a * 3 + 1], data[a * 3 + 2]);
                    if (a != b) v = Vector3.LerpUnclamped(v, new Vector3(data[b * 3], data[b * 3 + 1], data[b * 3 + 2]), frac);
                    if (ch.type == SilverModelData.ChannelType.Position) pose.p[ch.node] = v;
                    else pose.s[ch.node] = v;
                }
            }
        }

        private void Copy(Pose from, Pose to)
        {
            System.Array.Copy(from.r, to.r, count);
            System.Array.Copy(from.p, to.p, count);
            System.Array.Copy(from.s, to.s, count);
        }

        // a pose drawn fresh off the rest pose - bakes the sample, where a cached
        // one is handed to more than one blend and each would drag it further
        private void SampleFresh(Layer layer, Pose into)
        {
            Copy(rest, into);
            Sample(layer, into);
        }

        /// <summary>
        /// Moves into toward other per bone. With only, it moves just the flagged bones at upperW;
        /// without it, upper-body bones use upperW and the rest lowerW. A weight of 0 or less skips
        /// the bone, and 1 or more copies it outright.
        /// </summary>
        private void BlendInto(Pose into, Pose other, float upperW, float lowerW, bool[] only = null)
        {
            for (int i = 0; i < count; i++)
            {
                float w;
                if (only != null)
                {
                    if (!only[i]) continue;
                    w = upperW;
                }
                else
                {
                    w = upperBody[i] ? upperW : lowerW;
                }
                if (w <= 0f) continue;
                if (w >= 1f)
                {
                    into.r[i] = other.r[i];
                    into.p[i] = other.p[i];
                    into.s[i] = other.s[i];
                }
                else
                {
                    into.r[i] = Quaternion.Slerp(into.r[i], other.r[i], w);
                    into.p[i] = Vector3.LerpUnclamped(into.p[i], other.p[i], w);
                    into.s[i] = Vector3.LerpUnclamped(into.s[i], other.s[i], w);
                }
            }
        }

        private void UpdateMotion(float dt)
        {
            // Display models have no body, so their velocity stays zero.
            if (!body) return;
            var pos = body.transform.position;
            Vector3 sample = Vector3.zero;
            if (hasLastPosition && dt > 0f)
            {
                sample = (pos - lastPosition) / dt;
                // Anything over 200 units per second is treated as a teleport and replaced by the
                // last smoothed velocity.
                if (sample.sqrMagnitude > 200f * 200f) sample = velocity; // teleported
            }
            lastPosition = pos;
            hasLastPosition = true;
            var motor = body.characterMotor;
            // Where this client owns the body, the motor's velocity replaces the position
            // difference. The result is then eased in at 1 - e^(-14 dt), about 0.21 of the gap per
            // frame at 60 fps.
            if (motor && body.hasEffectiveAuthority) sample = motor.velocity;
            // framerate-independent smoothing, so single-frame spikes or dropouts
            // don't flip the clips back and forth
            velocity = Vector3.Lerp(velocity, sample, 1f - Mathf.Exp(-14f * dt));
        }

        /// <summary>
        /// Only called with a body present. No motor counts as grounded. The remote-copy ray starts
        /// 0.2 above the feet and reaches 0.45 down (the slapHoldTime value).
        /// </summary>
        private bool IsGrounded()
        {
            var motor = body.characterMotor;
            if (!motor) return true;
            if (motor.isGrounded) return true;
            // remote copies don't move their own CharacterMotor, so the flag can
            // sit false the whole time they are standing there
            if (!body.hasEffectiveAuthority) return Physics.Raycast(body.footPosition + Vector3.up * 0.2f, Vector3.down, slapHoldTime, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            return false;
        }

        /// <summary>
        /// Picks this frame's base clip and eases the quill and super weights. Display models only
        /// run the aura, and a dead body is handed to ChooseDeath instead.
        /// </summary>
        private void ChooseBase(float dt)
        {
            if (isDisplay)
            {
                UpdateDisplayAura(dt);
                return;
            }
            if (!body) return;
            var health = body.healthComponent;
            if (health && !health.alive)
            {
                ChooseDeath();
                return;
            }
            // Clearing dead lets a revived body leave the death clips. The next death starts over
            // at death_start.
            if (dead) dead = false;
            if (IsTransforming())
            {
                var pos = Clip("select_s");
                // Plays select_s so it spans transformDuration: a clip 3.6 s long would run at 3.6
                // / 2.4 = 1.5x. Quills lift at 4 per second meanwhile, and air phases are left
                // untouched.
                float rate = pos != null ? pos.length / transformDuration : 1f;
                SetBase("select_s", rate, false, 0.15f);
                quillWeight = Mathf.MoveTowards(quillWeight, 1f, dt * 4f);
                superWeight = Mathf.MoveTowards(superWeight, Modules.SuperSilver.IsSuper(body) ? 1f : 0f, dt * 3f);
                return;
            }
            bool grounded = IsGrounded();
            float vy = velocity.y;
            float horizontal = new Vector3(velocity.x, 0f, velocity.z).magnitude;
            bool boosting = Modules.Buffs.boostBuff && body.HasBuff(Modules.Buffs.boostBuff);
            bool boostReady = IsBoostIdle();
            bool hovering = Modules.Buffs.psychicHoverBuff && body.HasBuff(Modules.Buffs.psychicHoverBuff);
            bool moveLocked = Modules.Buffs.psychicGrabModeBuff && body.HasBuff(Modules.Buffs.psychicGrabModeBuff);
            if (grounded)
            {
                airPhase = AirPhase.None;
                airTime = 0f;
            }
            else
            {
                // None turns Rising when moving up faster than 1, or Falling after 0.2 s airborne.
                // Rising turns Apex once upward speed drops below 2.5 (the selectAuraTime value).
                // Apex falls when the apex clip ends or after 1.2 s.
                airTime += dt;
                switch (airPhase)
                {
                    case AirPhase.None:
                        if (vy > 1f)
                        {
                            airPhase = AirPhase.Rising;
                        }
                        else if (airTime > 0.2f)
                        {
                            airPhase = AirPhase.Falling;
                        }
                        break;
                    case AirPhase.Rising:
                        if (vy < selectAuraTime)
                        {
                            airPhase = AirPhase.Apex;
                            apexTime = 0f;
                        }
                        break;
                    case AirPhase.Apex:
                        apexTime += dt;
                        if (vy > 6f)
                        {
                            airPhase = AirPhase.Rising; // a super jump sends it back up off the apex
                        }
                        else if (baseCur != null && baseCur.clip.name == "apex" && baseCur.finished || apexTime > 1.2f)
                        {
                            airPhase = AirPhase.Falling;
                        }
                        break;
                    case AirPhase.Falling:
                        // a super jump sends it back up off the descent too
                        if (vy > 6f) airPhase = AirPhase.Rising;
                        break;
                }
            }
            bool quillsDown = false;
            // Priority runs boost, boost_ready, hover, air phase, moving, idle. A grounded boost
            // needs horizontal speed over 1 to show the boost clip; standing still shows
            // boost_ready instead.
            if (boosting && (!grounded || horizontal > 1f))
            {
                SetBase("boost", boostSpeed, true, 0.15f);
            }
            else if ((boosting || boostReady) && grounded)
            {
                SetBase("boost_ready", 1f, true, 0.2f);
            }
            else if (hovering || (!grounded && Modules.SuperSilver.IsSuper(body)))
            {
                // drifting around with nothing to target relaxes into flapping
                if (horizontal > 3f) SetBase("hover_move", hoverSpeed, true, 0.25f);
                else SetBase("hover", hoverSpeed, true, 0.25f);
            }
            else if (!grounded)
            {
                // In AirPhase.None, such as the first 0.2 s after walking off a ledge with no
                // upward speed, no case matches, so the previous clip keeps playing.
                switch (airPhase)
                {
                    case AirPhase.Rising:
                        SetBase("jump", 1f, true, 0.1f);
                        break;
                    case AirPhase.Apex:
                        if (baseCur == null || baseCur.clip.name != "apex") SetBase("apex", apexSpeed, false, 0.12f);
                        break;
                    case AirPhase.Falling:
                        SetBase("fall", 1f, true, 0.2f);
                        break;
                }
            }
            else if (horizontal > 0.8f)
            {
                if (body.isSprinting || Modules.SuperSilver.IsSuper(body))
                {
                    SetBase("run", runSpeed, true, 0.2f);
                }
                else
                {
                    // Example: with moveSpeed 7, moving at 7 plays walk at 1.35x. Moving at 3.5
                    // gives a ratio of 0.5, which clamps to 0.6, for 0.81x. A moveSpeed of 0.1 or
                    // less falls back to 7.
                    float tier = body.moveSpeed > 0.1f ? body.moveSpeed : 7f;
                    SetBase("walk", walkSpeed * Mathf.Clamp(horizontal / tier, 0.6f, 1.5f), true, 0.2f);
                }
            }
            else
            {
                // quillsDown marks the standing branch. It keeps the idle timer alive below; every
                // other branch resets it.
                quillsDown = true;
                if (moveLocked)
                {
                    SetBase("idle_hold", 1f, true, 0.25f);
                }
                else if (Modules.SuperSilver.IsSuper(body))
                {
                    // fluttering in place with nothing to do - no bored phase
                    SetBase("hover", hoverSpeed, true, 0.3f);
                }
                else if (baseCur != null && baseCur.clip.name == "idle_act")
                {
                    // idle_act is left alone until it finishes. Then idle returns and the timer
                    // restarts.
                    if (baseCur.finished)
                    {
                        idleTime = 0f;
                        SetBase("idle", 1f, true, 0.4f);
                    }
                }
                else
                {
                    SetBase("idle", 1f, true, 0.2f);
                    // Idle only accumulates toward idle_act while no skill is active.
                    if (!skillActive) idleTime += dt;
                    if (idleTime >= idleActAfter)
                    {
                        idleTime = 0f;
                        SetBase("idle_act", 1f, false, 0.4f);
                    }
                }
            }
            // Moving resets the timer and cuts idle_act short. A skill used while standing only
            // resets the timer.
            if (!quillsDown || skillActive)
            {
                idleTime = 0f;
                if (baseCur != null && baseCur.clip.name == "idle_act" && !quillsDown) SetBase("idle", 1f, true, 0.2f);
            }
            lowerWeight = 0f;
            // The quill lift moves at 4 per second, so a full raise or drop takes 0.25 s.
            float quillsUp = moveLocked || hovering || boosting || boostReady || body.isSprinting ? 1f : 0f;
            quillWeight = Mathf.MoveTowards(quillWeight, quillsUp, dt * 4f);
            superWeight = Mathf.MoveTowards(superWeight, Modules.SuperSilver.IsSuper(body) ? 1f : 0f, dt * 3f);
        }

        /// <summary>
        /// The first call after death stops any skill over 0.1 s and starts death_start. Later
        /// calls advance through Start, Air and Ground.
        /// </summary>
        private void ChooseDeath()
        {
            if (!dead)
            {
                dead = true;
                deathPhase = DeathPhase.Start;
                StopSkill(0.1f);
                SetBase("death_start", deathStartSpeed, false, 0.1f);
                return;
            }
            quillWeight = 0f;
            bool grounded = IsGroundedForDeath(body);
            switch (deathPhase)
            {
                case DeathPhase.Start:
                    // Once death_start ends, the death branches by grounding. A body still
                    // airborne loops death_air until IsGroundedForDeath reports ground.
                    if (baseCur != null && baseCur.finished)
                    {
                        if (grounded)
                        {
                            deathPhase = DeathPhase.Ground;
                            SetBase("death_ground", 2f, false, 0.2f);
                        }
                        else
                        {
                            deathPhase = DeathPhase.Air;
                            SetBase("death_air", deathAirSpeed, true, 0.15f);
                        }
                    }
                    break;
                case DeathPhase.Air:
                    if (grounded)
                    {
                        deathPhase = DeathPhase.Ground;
                        SetBase("death_ground", 2f, false, 0.15f);
                    }
                    break;
                case DeathPhase.Ground:
                    // death_ground is non-looping, so it ends held on its last frame.
                    if (baseCur != null && baseCur.clip.name == "death_ground")
                    {
                        // flips quickly onto the ground, then slows back down
                        baseCur.speed = baseCur.time < deathFlipEnd ? deathFlipSpeed : deathGroundSpeed;
                    }
                    break;
            }
        }

        /// <summary>
        /// Advances the skill layers, then resolves in order the age limit, the stopAt mark, a
        /// finished hold and the clip end. Each is checked only while skillActive, so a stop fires
        /// once. Finally it ramps skillWeight toward 1 or fades it out.
        /// </summary>
        private void UpdateSkill(float dt)
        {
            if (skillCur == null)
            {
                skillWeight = 0f;
                return;
            }
            Advance(skillCur, dt);
            if (skillPrev != null)
            {
                Advance(skillPrev, dt);
                skillFade = Mathf.MoveTowards(skillFade, 1f, dt / fadeInTime);
                // skillPrev is dropped once the new layer has fully replaced it.
                if (skillFade >= 1f) skillPrev = null;
            }
            if (skillCur.maxAge > 0f && skillCur.age >= skillCur.maxAge && skillActive)
            {
                StopSkill(0.15f);
            }
            if (skillCur.stopAt > 0f && skillCur.time >= skillCur.stopAt && skillActive)
            {
                // knife's returned before the clip's own swing ends
                StopSkill(0.25f);
            }
            if (skillCur.holdDone && skillActive)
            {
                // A finished hold fades out over 0.3 s (the knifeTapStart value).
                StopSkill(knifeTapStart);
            }
            if (skillCur.finished && skillActive)
            {
                if (!string.IsNullOrEmpty(skillCur.next))
                {
                    var next = Clip(skillCur.next);
                    // The chained clip replaces the layer directly, with no crossfade, starting at
                    // time 0 at the stored nextSpeed. Its own next is empty, so the chain happens
                    // once.
                    if (next != null) skillCur = new Layer { clip = next, loop = skillCur.nextLoop, speed = skillCur.nextSpeed };
                }
                else
                {
                    StopSkill(0.25f);
                }
            }
            if (skillActive)
            {
                skillWeight = Mathf.MoveTowards(skillWeight, 1f, dt / fadeInTime);
            }
            else
            {
                skillWeight = Mathf.MoveTowards(skillWeight, 0f, dt / Mathf.Max(0.01f, skillFadeOut));
                // Both skill layers are released only when the fade-out reaches zero.
                if (skillWeight <= 0f)
                {
                    skillCur = null;
                    skillPrev = null;
                }
            }
        }

        // the cutscene model never moves, so the body is turned yaw-only
        // toward the camera a touch closer than square-on
        private static readonly Vector3 selectFacing = new Vector3(-0.87f, 0f, 0.50f);

        /// <summary>
        /// Turns only the child rig, never this transform, and does nothing until a usable camera
        /// is found.
        /// </summary>
        private void FaceDisplayCamera(float dt)
        {
            if (!rigTransform) return;
            if (!displayCamera || !displayCamera.isActiveAndEnabled)
            {
                cameraSearch -= dt;
                if (cameraSearch > 0f) return;
                // Looks for a camera at most every 0.5 s: Camera.main first, then the first active
                // camera.
                cameraSearch = 0.5f;
                displayCamera = Camera.main;
                if (!displayCamera)
                {
                    foreach (var cam in Camera.allCameras)
                        if (cam.isActiveAndEnabled) { displayCamera = cam; break; }
                }
                if (!displayCamera) return;
            }
            // Takes the camera direction in this object's local space and flattens it to yaw. The
            // rig's local rotation then carries selectFacing onto it.
            var to = transform.InverseTransformDirection(displayCamera.transform.position - rigTransform.position);
            to.y = 0f;
            if (to.sqrMagnitude < 1e-4f) return;
            rigTransform.localRotation = Quaternion.FromToRotation(selectFacing, to.normalized);
        }

        /// <summary>
        /// Footsteps compare the walk's normalised position before and after this step, so each
        /// mark fires once per cycle even when the time wraps.
        /// </summary>
        private void UpdateBase(float dt)
        {
            float before = baseCur != null ? baseCur.time : 0f;
            Advance(baseCur, dt);
            if (baseCur != null && baseCur.clip.name == "walk" && footsteps && !isDisplay)
            {
                float length = baseCur.clip.length;
                float a = before / length, b = baseCur.time / length;
                if (Crossed(a, b, stepRight)) footsteps.Footstep(footR, null);
                if (Crossed(a, b, stepLeft)) footsteps.Footstep(footL, null);
            }
            if (basePrev != null)
            {
                Advance(basePrev, dt);
                baseFade = Mathf.MoveTowards(baseFade, 1f, dt / Mathf.Max(0.01f, baseFadeTime));
                if (baseFade >= 1f) basePrev = null;
            }
            // Chains to the stored next clip at speed 1 with a 0.25 s fade. The new layer has no
            // next of its own.
            if (baseCur != null && baseCur.finished && !string.IsNullOrEmpty(baseCur.next))
            {
                string next = baseCur.next;
                bool nextLoop = baseCur.nextLoop;
                SetBase(next, 1f, nextLoop, 0.25f);
            }
        }

        void LateUpdate()
        {
            if (!ready || baseCur == null) return;
            // Frozen bodies skip everything, so the bones keep whatever was last written.
            if (IsFrozen()) return;
            float dt = Time.deltaTime;
            if (isDisplay) FaceDisplayCamera(dt);
            UpdateMotion(dt);
            ChooseBase(dt);
            UpdateBase(dt);
            UpdateSkill(dt);
            // final is rebuilt from the rest pose every frame, so the edits below (head scale,
            // tilt, metal overrides) never accumulate.
            SampleFresh(baseCur, final);
            if (basePrev != null && baseFade < 1f)
            {
                SampleFresh(basePrev, bufA);
                // Blends the old clip toward the new one by baseFade and copies it back, so every
                // bone ends as lerp(prev, cur, baseFade).
                BlendInto(bufA, final, baseFade, baseFade);
                Copy(bufA, final);
            }
            if (skillCur != null && skillWeight > 0f)
            {
                SampleFresh(skillCur, bufB);
                if (skillPrev != null && skillFade < 1f)
                {
                    SampleFresh(skillPrev, bufC);
                    // Same crossfade as the base, between the previous and current skill clips.
                    BlendInto(bufC, bufB, skillFade, skillFade);
                    Copy(bufC, bufB);
                }
                // Smoothstep eases the skill in and out. The lower-body weight of 0 leaves the
                // legs on the base clip.
                float skillW = Smooth(skillWeight);
                // The spine's base rotation is saved before BlendInto overwrites it with the
                // skill's.
                var spineBefore = spineNode >= 0 ? final.r[spineNode] : Quaternion.identity;
                BlendInto(final, bufB, skillW, 0f);
                if (spineNode >= 0)
                {
                    // the spine takes the skill's world orientation, whatever the legs are doing
                    var baseChain = ChainRotation(final, spineParent);
                    var skillChain = ChainRotation(bufB, spineParent);
                    // The spine's parent chain is lower body, so in final it still follows the
                    // base clip. Undoing that chain and applying the skill's chain and spine
                    // rotation makes the spine's model-space orientation match the skill pose.
                    var spineTarget = Quaternion.Inverse(baseChain) * skillChain * bufB.r[spineNode];
                    final.r[spineNode] = Quaternion.Slerp(spineBefore, spineTarget, skillW);
                }
            }
            bool metal = IsMetal();
            // the metal form keeps the quills still together instead of sweeping around
            if (metal) { quillWeight = 0f; superWeight = 0f; }
            if (quills != null && quillWeight > 0f)
            {
                Advance(quills, dt);
                // bufC starts as a copy of final, so the quill sample lands on the finished body
                // pose. Only quillBones are blended back, by smoothstep of quillWeight.
                Copy(final, bufC);
                Sample(quills, bufC);
                BlendInto(final, bufC, Smooth(quillWeight), 0f, quillBones);
            }
            // Super spread acts after the quill overlay, on the quills' resulting rotations.
            if (superWeight > 0f) ApplySuperQuills(Smooth(superWeight));
            ApplyBoostTilt(dt);
            // Multiplies into a freshly sampled scale, so the 1.14x never compounds across frames.
            if (headNode >= 0) final.s[headNode] *= headScale;
            if (metal && metalRigidQuills != null)
            {
                // the mane rides the idle pose bone for bone - nothing sweeps apart
                foreach (int n in metalRigidQuills)
                {
                    final.r[n] = metalQuillPose.r[n];
                    final.p[n] = metalQuillPose.p[n];
                    final.s[n] = metalQuillPose.s[n];
                }
            }
            if (metal && metalHiddenQuills != null)
            {
                // the side and rear quills carry the whole shape
                foreach (int n in metalHiddenQuills) final.s[n] *= 0.02f;
            }
            // Bones left null in the bound array are skipped.
            for (int i = 0; i < count; i++)
            {
                var bone = bones[i];
                if (!bone) continue;
                bone.localRotation = final.r[i];
                bone.localPosition = final.p[i];
                bone.localScale = final.s[i];
            }
            // The lean runs last, on the transforms themselves. The next frame's write replaces it
            // before it is applied again.
            LeanWithGround(dt);
        }

        // turns each strand toward the root's lateral axis, daisy-chained, so the
        // hair curve model gathers from the root to the tips along its own loops.
        // which bones roll as one piece versus fan under their own weight
        private static readonly string[] metalWindRoots = { "HighHair1", "LowLeftHair1", "LowRightHair1", "BuckLeftHair1", "BuckRightHair1" };
        private static readonly string[] metalWindTips = { "HighHair2", "LowLeftHair2", "LowRightHair2", "LowLeftHair3", "LowRightHair3", "BuckLeftHair2", "BuckRightHair2" };

        private void MetalWind(Pose pose)
        {
            int head = SilverModelData.FindNode("Head");
            if (head < 0) return;
            foreach (var name in metalWindRoots)
            {
                int n = SilverModelData.FindNode(name);
                if (n < 0) continue;
                pose.r[n] = TurnToward(pose.r[n], Vector3.forward, metalWindRoot * (name.StartsWith("Buck") ? 0.5f : 1f));
            }
            foreach (var name in metalWindTips)
            {
                int n = SilverModelData.FindNode(name);
                if (n < 0) continue;
                Quaternion parent = Quaternion.identity;
                for (int p = SilverModelData.nodes[n].parent; p >= 0 && p != head; p = SilverModelData.nodes[p].parent)
                    parent = pose.r[p] * parent;
                Vector3 axis = Quaternion.Inverse(parent) * Vector3.forward;
                pose.r[n] = TurnToward(pose.r[n], axis, metalWindTip * (name.StartsWith("Buck") ? 0.5f : 1f));
            }
        }

        private static Quaternion TurnToward(Quaternion rotation, Vector3 target, float degrees)
        {
            Vector3 current = rotation * Vector3.left;
            Vector3 axis = Vector3.Cross(current, target);
            if (axis.sqrMagnitude < 1e-10f) return rotation;
            return Quaternion.AngleAxis(Mathf.Min(degrees, Vector3.Angle(current, target)), axis.normalized) * rotation;
        }

        // the metal form keeps this model and only parents a marker bone onto it
        private bool IsMetal()
        {
            // Builds the node lists and the idle quill pose on the first call only. The marker is
            // looked up that one time too.
            if (!metalLooked)
            {
                metalLooked = true;
                metalMarker = transform.Find("SilverRig/Silver_metal_marker");
                var hidden = new System.Collections.Generic.List<int>();
                foreach (var name in SilverMetal.hiddenQuills)
                {
                    int n = SilverModelData.FindNode(name);
                    if (n >= 0) hidden.Add(n);
                }
                metalHiddenQuills = hidden.ToArray();
                var rigid = new System.Collections.Generic.List<int>();
                for (int n = 0; n < count && n < SilverModelData.nodes.Length; n++)
                    if (SilverModelData.nodes[n].name.Contains("Hair")) rigid.Add(n);
                metalRigidQuills = rigid.ToArray();
                metalQuillPose = new Pose(count);
                var idle = Clip("idle");
                // The idle clip's pose, sampled once, is the shape the metal quills keep. Without
                // an idle clip the rest pose is used.
                if (idle != null) SampleFresh(new Layer { clip = idle, loop = true }, metalQuillPose);
                else Copy(rest, metalQuillPose);
            }
            // Metal is on only while the marker exists and is itself active.
            return metalMarker && metalMarker.gameObject.activeSelf;
        }

        // pinned in stasis - the statue keeps its last pose instead of walking or
        // dying around, and the ice textures ride that same pose
        private bool IsFrozen()
        {
            // A display model has no body, so it never finds a state machine and is never frozen.
            if (!bodyMachine && body) bodyMachine = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
            return bodyMachine && bodyMachine.state is EntityStates.FrozenState;
        }

        private bool IsBoostIdle()
        {
            if (!bodyMachine && body) bodyMachine = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
            return bodyMachine && bodyMachine.state is HedgehogUtils.Boost.EntityStates.BoostIdle;
        }

        private bool IsTransforming()
        {
            if (!bodyMachine && body) bodyMachine = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
            return bodyMachine && bodyMachine.state is HedgehogUtils.Forms.EntityStates.TransformationBase;
        }

        // super form's quills - found once off the rigged model and re-aimed every frame.
        // amounts are the share of the way each quill turns toward its aim
        private void SetupSuperQuills()
        {
            // The local helpers skip names the model lacks, which keeps node and amount lists
            // aligned index for index.
            var nodes = new System.Collections.Generic.List<int>();
            var amounts = new System.Collections.Generic.List<float>();
            void add(string name, float amount)
            {
                int n = SilverModelData.FindNode(name);
                if (n >= 0) { nodes.Add(n); amounts.Add(amount); }
            }
            add("HighHair1", Modules.StaticValues.superQuillsHigh);
            add("MiddleLeftHair1", Modules.StaticValues.superQuillsMiddle);
            add("MiddleRightHair1", Modules.StaticValues.superQuillsMiddle);
            add("LowLeftHair1", Modules.StaticValues.superQuillsLow);
            add("LowRightHair1", Modules.StaticValues.superQuillsLow);
            add("LowLeftHair01a", Modules.StaticValues.superQuillsLow);
            add("LowRightHair01a", Modules.StaticValues.superQuillsLow);
            add("BuckLeftHair1", Modules.StaticValues.superQuillsBack);
            add("BuckRightHair1", Modules.StaticValues.superQuillsBack);
            superQuillNodes = nodes.ToArray();
            superQuillAmounts = amounts.ToArray();

            var hooks = new System.Collections.Generic.List<int>();
            var hookAmounts = new System.Collections.Generic.List<float>();
            void addHook(string name, float amount)
            {
                int n = SilverModelData.FindNode(name);
                if (n >= 0) { hooks.Add(n); hookAmounts.Add(amount); }
            }
            addHook("HighHair2", Modules.StaticValues.superQuillsCurve);
            addHook("MiddleLeftHair2", Modules.StaticValues.superQuillsCurve);
            addHook("MiddleRightHair2", Modules.StaticValues.superQuillsCurve);
            addHook("BuckLeftHair2", Modules.StaticValues.superQuillsCurveBack);
            addHook("BuckRightHair2", Modules.StaticValues.superQuillsCurveBack);
            addHook("LowLeftHair2", Modules.StaticValues.superQuillsCurveLow);
            addHook("LowRightHair2", Modules.StaticValues.superQuillsCurveLow);
            addHook("LowLeftHair3", Modules.StaticValues.superQuillsCurveLow);
            addHook("LowRightHair3", Modules.StaticValues.superQuillsCurveLow);
            superHookNodes = hooks.ToArray();
            superHookAmounts = hookAmounts.ToArray();
            superHeadNode = SilverModelData.FindNode("Head");
        }

        private void ApplySuperQuills(float weight)
        {
            // Built lazily the first time a super weight appears.
            if (superQuillNodes == null) SetupSuperQuills();

            for (int i = 0; i < superQuillNodes.Length; i++)
            {
                int node = superQuillNodes[i];
                var rot = final.r[node];
                // drag the quill's hanging direction toward a flat lateral aim,
                // only part of the way - a full turn would dive the quills into the body
                Vector3 hangDir = rot * Vector3.left;
                Vector3 flatDir = new Vector3(hangDir.x, 0f, hangDir.z);
                if (flatDir.sqrMagnitude < 1e-6f) continue;
                flatDir.Normalize();
                // These are local rotations, so directions are in the parent's space. The hang
                // direction is flattened, then turned toward -X by a share of the angle: 60° off
                // at an amount of 0.5 and full weight turns 30°.
                Vector3 axis = Vector3.Cross(flatDir, Vector3.left);
                if (axis.sqrMagnitude < 1e-8f) continue;
                float angle = Vector3.Angle(flatDir, Vector3.left) * superQuillAmounts[i] * weight;
                final.r[node] = Quaternion.AngleAxis(angle, axis.normalized) * rot;
            }

            if (superHeadNode < 0 || superHookNodes == null) return;
            var nodes = SilverModelData.nodes;
            for (int i = 0; i < superHookNodes.Length; i++)
            {
                int node = superHookNodes[i];
                var parentChain = Quaternion.identity;
                bool onHead = false;
                // Multiplies up the rotations between the hook and the head, at most 16 parents.
                // Hooks with no head above them are skipped.
                for (int p = nodes[node].parent, guard = 0; p >= 0 && guard < 16; guard++)
                {
                    if (p == superHeadNode) { onHead = true; break; }
                    parentChain = final.r[p] * parentChain;
                    p = nodes[p].parent;
                }
                if (!onHead) continue;
                // The head's -X axis, expressed in the hook's parent space, is what the hook turns
                // toward.
                Vector3 target = Quaternion.Inverse(parentChain) * Vector3.left;
                var rot = final.r[node];
                Vector3 hangDir = rot * Vector3.left;
                Vector3 axis = Vector3.Cross(hangDir, target);
                if (axis.sqrMagnitude < 1e-8f) continue;
                float angle = Vector3.Angle(hangDir, target) * superHookAmounts[i] * weight;
                final.r[node] = Quaternion.AngleAxis(angle, axis.normalized) * rot;
            }
        }

        // dives the body into whatever direction the boost is carrying it
        // along. pitch comes from actual velocity rather than the clips,
        // so redirects and boost pads keep turning the body
        private void ApplyBoostTilt(float dt)
        {
            // Tilts only while the boost clip is the base and the body is alive. The weight moves
            // at 5 per second.
            bool boosting = baseCur != null && baseCur.clip.name == "boost" && !dead;
            boostTiltWeight = Mathf.MoveTowards(boostTiltWeight, boosting ? 1f : 0f, dt * 5f);
            float horizontal = new Vector3(velocity.x, 0f, velocity.z).magnitude;
            // Below 1 unit per second of combined speed the target is level. Otherwise it is the
            // climb angle: vy = -5 with 5 horizontal gives -45°, clamped to ±50°.
            float target = horizontal + Mathf.Abs(velocity.y) > 1f ? Mathf.Clamp(Mathf.Atan2(velocity.y, Mathf.Max(horizontal, 0.01f)) * Mathf.Rad2Deg, -boostTiltMax, boostTiltMax) : 0f;
            // eases through abrupt heading changes without snapping the pose around
            boostPitch = Mathf.Lerp(boostPitch, target, 1f - Mathf.Exp(-8f * dt));
            if (boostTiltWeight <= 0f || hipsNode < 0) return;
            var pitch = Quaternion.AngleAxis(-boostPitch * Smooth(boostTiltWeight), Vector3.right);
            // pitch around the model's space, so the hips carry the lean instead
            // of the root transform
            var parentChain = ChainRotation(final, SilverModelData.nodes[hipsNode].parent);
            // Conjugating by the parent chain applies the model-space pitch, scaled by smoothstep
            // of the tilt weight, inside the hips' local frame.
            final.r[hipsNode] = Quaternion.Inverse(parentChain) * pitch * parentChain * final.r[hipsNode];
        }

        // death brings the body down onto whatever it fell onto
        private Quaternion groundTilt = Quaternion.identity;

        // leans the whole model, hips and the feet riding them, onto the ground,
        // only while lying dead on the ground
        private void LeanWithGround(float dt)
        {
            // Only the Ground death phase leans, easing in and out at 4 per second. Without hips
            // the tilt resets to upright.
            bool falling = dead && deathPhase == DeathPhase.Ground;
            leanWeight = Mathf.MoveTowards(leanWeight, falling ? 1f : 0f, dt * 4f);
            if (leanWeight <= 0.001f || hipsNode < 0 || !bones[hipsNode])
            {
                groundTilt = Quaternion.identity;
                return;
            }
            var origin = transform.position;
            var target = Quaternion.identity;
            // The ray starts 0.6 above the object's origin and reaches 1.6 down, world only. A
            // surface 50° or more from vertical-up (the boostTiltMax value) leaves the target
            // upright.
            if (Physics.Raycast(origin + Vector3.up * primaryLinger, Vector3.down, out var hit, 1.6f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                && Vector3.Angle(hit.normal, Vector3.up) < boostTiltMax)
            {
                target = Quaternion.FromToRotation(Vector3.up, hit.normal);
            }
            // Eases toward the surface tilt at 1 - e^(-10 dt) per frame.
            groundTilt = Quaternion.Slerp(groundTilt, target, 1f - Mathf.Exp(-10f * dt));
            var tilt = Quaternion.Slerp(Quaternion.identity, groundTilt, Smooth(leanWeight));
            var hips = bones[hipsNode];
            // Rotates the hips about the object's origin, so they move as well as turn.
            hips.position = origin + tilt * (hips.position - origin);
            hips.rotation = tilt * hips.rotation;
        }

        private static bool Crossed(float a, float b, float mark)
        {
            // a and b are normalised phases. When b < a the clip has wrapped, so any mark above a
            // or up to b counts: from 0.9 to 0.05, the mark 0.95 fires and 0.1875 doesn't.
            return b >= a ? (a < mark && b >= mark) : (a < mark || b >= mark);
        }

        /// <summary>
        /// Returns null for an unknown name or before bones are bound.
        /// </summary>
        public Transform FindBone(string name)
        {
            int node = SilverModelData.FindNode(name);
            if (bones == null || node < 0 || node >= bones.Length) return null;
            return bones[node];
        }

        // drops the spam loop back into the primary's hold
        public void PrimaryCharge()
        {
            // Only acts from the spam loop, recognised by pingA being exactly primarySpamStart. It
            // returns to the hold window at 0.16.
            if (skillKind != SkillKind.Primary || skillCur == null || skillCur.pingA != primarySpamStart) return;
            var layer = PlaySkill("primary", 1f, false, 0.15f);
            if (layer != null)
            {
                layer.time = primaryHoldStart;
                layer.pingA = primaryHoldStart;
                layer.pingB = primaryHoldEnd;
                skillKind = SkillKind.Primary;
            }
        }

        /// <summary>
        /// Multiplies the local rotations from node up to the root. A node of -1 gives identity.
        /// </summary>
        private Quaternion ChainRotation(Pose pose, int node)
        {
            var result = Quaternion.identity;
            while (node >= 0)
            {
                result = pose.r[node] * result;
                node = SilverModelData.nodes[node].parent;
            }
            return result;
        }

        /// <summary>
        /// Clamps to 0..1 and applies smoothstep 3x² - 2x³: 0.25 gives 0.156, 0.5 gives 0.5, and
        /// 0.75 gives 0.844.
        /// </summary>
        private static float Smooth(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        /// <summary>
        /// Local rotation, position and scale per node, in parallel arrays of the bone count.
        /// </summary>
        private sealed class Pose
        {
            public Quaternion[] r;
            public Vector3[] p;
            public Vector3[] s;

            public Pose(int n)
            {
                r = new Quaternion[n];
                p = new Vector3[n];
                s = new Vector3[n];
            }
        }

        /// <summary>
        /// A negative pingA, rushUntil or holdAt turns that feature off, as does a maxAge or stopAt
        /// of zero or less. next, nextLoop and nextSpeed describe the clip that replaces this one
        /// when it finishes.
        /// </summary>
        private sealed class Layer
        {
            public SilverModelData.Clip clip;
            public float speed = 1f;
            public float time;
            public bool loop;
            public bool finished;
            public float pingA = -1f, pingB;
            public int pingDir = 1;
            public bool pinging;
            public float rushUntil = -1f, rushSpeed = 4f;
            public float maxAge = -1f, stopAt = -1f;
            public float holdAt = -1f, holdFor, holdAge;
            public bool holdDone;
            public float age;
            public string next;
            public bool nextLoop;
            public float nextSpeed = 1f;
        }
    }
}
