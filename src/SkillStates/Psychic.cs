/*
 * Runs the psychic skill states: a primary Blast/Knife that fires a tap shot, a boost-fed charge
 * and a charged release, plus a secondary Slap that winds up and swings or turns into a throw, and
 * a grab-mode toggle. Holding both skill buttons during the tap moves it into the charge state.
 * The charge state gains levels on a timer while the server drains boost. Releasing either button
 * hands the level and super flag to the fire state, which serializes them to other peers. The
 * static FireShot, CanStartCharge and the lastChargedFire table are shared by these states, and
 * the slap states share the hand-glow helpers.
 */
using EntityStates;
using HedgehogUtils.Boost;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Projectile;
using SilverTheHedgehog.Components;
using SilverTheHedgehog.Modules;
using SilverTheHedgehog.Rig;
using UnityEngine;
using UnityEngine.Networking;

namespace SilverTheHedgehog.SkillStates
{
    /// <summary>
    /// Tap state: the authority fires one uncharged shot on entry, then waits out a short recovery.
    /// PsychicKnife reuses all of this by overriding Knife.
    /// </summary>
    public class PsychicBlast : BaseSkillState
    {
        /// <summary>
        /// Recovery time before returning to main: the tap interval divided by attack speed,
        /// floored at 0.01 so a zero attack speed cannot divide by zero. For example, a 0.5 s
        /// interval at attack speed 2 gives 0.25 s.
        /// </summary>
        private float duration;

        /// <summary>
        /// False selects the orb/blast prefabs, damage, animations and sounds; the knife subclasses
        /// return true.
        /// </summary>
        protected virtual bool Knife => false;

        public override void OnEnter()
        {
            base.OnEnter();
            // Resolved once on entry; isSuper picks the throw sound over the toss sound.
            PsychicProjectiles.Set shots = PsychicProjectiles.For(characterBody);
            duration = (Knife ? StaticValues.knifeTapInterval : StaticValues.psychicBlastFireInterval) / Mathf.Max(0.01f, attackSpeedStat);
            characterBody.SetAimTimer(2f);
            SilverAnimator anim = SilverAnimator.Find(GetModelTransform());
            // The tap has no hold, so the start and release animator calls are made back to back.
            if (Knife) { anim?.KnifeStart(); anim?.KnifeRelease(); }
            else { anim?.PrimaryStart(); anim?.PrimaryRelease(); }
            if (Knife) KnifeSound.Play(gameObject, false);
            else Util.PlaySound(shots.isSuper ? "Play_silver_psych_throw" : "Play_silver_psych_toss", gameObject);

            // Only the authority spawns the shot, so each peer running OnEnter does not fire its
            // own copy.
            if (isAuthority)
            {
                // Level -1 tells FireShot to use the tap prefab, tap damage and tap muzzle.
                FireShot(this, -1, shots, Knife);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            characterBody.SetAimTimer(2f);
            // Non-authority copies only keep the aim timer alive; the authority decides every
            // transition.
            if (!isAuthority) return;
            // Hold the buttons to keep charging
            if (CanStartCharge(characterBody))
            {
                // Checked every tick until recovery ends, so pressing both buttons during the tap
                // recovery turns it into a charge, which starts again from level -1.
                outer.SetNextState(Knife ? new PsychicKnifeCharge() : new PsychicBlastCharge());
                return;
            }
            if (fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;

        /// <summary>
        /// True only when the body has an input bank with skill1 and skill2 both down, no committed
        /// secondary on the "Body" machine, and boost available. A null body returns false.
        /// </summary>
        internal static bool CanStartCharge(CharacterBody body)
        {
            if (!body || !body.inputBank || !body.inputBank.skill1.down || !body.inputBank.skill2.down) return false;
            if (SecondaryCommitted(body)) return false;
            return HasBoost(body);
        }

        internal static bool SecondaryCommitted(CharacterBody body)
        {
            // With no state machine named "Body", nothing counts as committed.
            EntityStateMachine body_state = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
            if (!body_state) return false;
            EntityState s = body_state.state;
            // A slap blocks charging only after Commit; during its combo window it does not.
            if (s is PsychicSlap slap) return slap.Committed;
            return s is PsychicThrow || s is PsychicSlapFire;   // grab throw/toss and the slap swing
        }

        /// <summary>
        /// Bodies without BoostLogic, or whose boostExists is false, always count as having boost.
        /// Otherwise boostAvailable must be true and the meter above zero. The server reads
        /// boostMeter and clients read predictedMeter.
        /// </summary>
        internal static bool HasBoost(CharacterBody body)
        {
            BoostLogic logic = body ? body.GetComponent<BoostLogic>() : null;
            if (!logic || !logic.boostExists) return true;
            if (!logic.boostAvailable) return false;
            return (NetworkServer.active ? logic.boostMeter : logic.predictedMeter) > 0f;
        }

        /// <summary>
        /// Shared by the tap, the fire state and the charge state's OnExit. A negative level
        /// selects the tap prefab and damage. Any other level is clamped into the per-level arrays,
        /// so an overlong level reuses the last entry. For example, level 5 with 3 orb prefabs uses
        /// index 2.
        /// </summary>
        internal static void FireShot(EntityStates.BaseSkillState state, int level, PsychicProjectiles.Set set, bool knife = false)
        {
            CharacterBody body = state.characterBody;
            if (set == null || !body) return;
            GameObject prefab;
            float damage;
            if (knife)
            {
                // A knife set with no prefab array fires nothing.
                if (set.knifePrefabs == null) return;
                prefab = level < 0 ? set.knifeTapPrefab : set.knifePrefabs[Mathf.Clamp(level, 0, set.knifePrefabs.Length - 1)];
                damage = level < 0 ? set.knifeTapDamage : set.knifeDamage[Mathf.Clamp(level, 0, set.knifeDamage.Length - 1)];
            }
            else
            {
                prefab = level < 0 ? set.blastPrefab : set.orbPrefabs[Mathf.Clamp(level, 0, set.orbPrefabs.Length - 1)];
                damage = level < 0 ? set.tapDamage : set.orbDamage[Mathf.Clamp(level, 0, set.orbDamage.Length - 1)];
            }
            // A missing prefab aborts before the muzzle effect, the projectile and the bloom.
            if (!prefab) return;

            Ray aim = state.GetAimRay();
            // Aim assist edits the ray in place for this prefab before the direction is read from
            // it.
            TrajectoryAimAssist.ApplyTrajectoryAimAssist(ref aim, prefab, body.gameObject, 1f);
            // A near-zero aim direction falls back to the body's forward.
            Vector3 shot = aim.direction.sqrMagnitude > 0.0001f ? aim.direction.normalized : body.transform.forward;
            Vector3 origin = aim.origin;
            // The muzzle flash uses only the horizontal direction, so it sits a fixed distance in
            // front of and above the core whatever the pitch. The projectile itself still starts
            // at the aim origin with the full 3D direction.
            GameObject muzzle = level < 0 ? set.muzzleTap : set.muzzleCharged;
            if (muzzle)
            {
                Vector3 flat = shot; flat.y = 0f;
                flat = flat.sqrMagnitude > 0.0001f ? flat.normalized : body.transform.forward;
                Vector3 pos = body.corePosition + flat * StaticValues.psychicBlastFrontDistance + Vector3.up * StaticValues.psychicBlastFrontHeight;
                EffectData d = new EffectData { origin = pos, rotation = Util.QuaternionSafeLookRotation(shot), rootObject = body.gameObject, modelChildIndex = -1 };
                EffectManager.SpawnEffect(muzzle, d, true);
            }
            // Knives never home. An orb homes when level + 1 reaches psychicOrbHomingFromLevel, or
            // when it comes from the super set. For example, with a threshold of 3, levels 2 and
            // up take the HomingTracker's target.
            GameObject victim = null;
            if (!knife && (level + 1 >= StaticValues.psychicOrbHomingFromLevel || set.isSuper))   // only the capped shot homes
            {
                HomingTracker ht = body.GetComponent<HomingTracker>();
                HurtBox hb = ht ? ht.GetTrackingTarget() : null;
                if (hb) victim = hb.gameObject;
            }
            // Damage is the set's coefficient times body damage, with zero force and a crit rolled
            // per shot.
            ProjectileManager.instance.FireProjectile(prefab, origin, Util.QuaternionSafeLookRotation(shot), body.gameObject,
                damage * body.damage, 0f, body.RollCrit(), DamageColorIndex.Default, victim);
            // A tap adds 0.4 spread bloom and a charged shot adds 1.2.
            body.AddSpreadBloom(level < 0 ? 0.4f : 1.2f);
        }
    }

    /// <summary>
    /// Charge state, entered while both buttons are held. It stays at level -1 until boost is
    /// present, then climbs levels on a timer, and releasing either button fires.
    /// </summary>
    public class PsychicBlastCharge : BaseSkillState
    {
        /// <summary>
        /// -1 means no charge yet; a release before any boost was present fires a tap.
        /// </summary>
        private int level = -1;
        /// <summary>
        /// Time spent in the current step, reset at each level-up.
        /// </summary>
        private float chargeTimer;
        private uint chargeSoundId;
        /// <summary>
        /// Set when the fire state is queued, so OnExit neither fires a second shot nor plays the
        /// release animation.
        /// </summary>
        private bool handedOff;
        private BoostLogic boostLogic;
        private PsychicProjectiles.Set shots;

        protected virtual bool Knife => false;
        // The projectile set's own charge times, or the stock ones when it has none.
        private float[] ChargeTimes =>
            !Knife
                ? (shots?.orbChargeTime ?? StaticValues.psychicOrbChargeTime)
                : (shots?.knifeChargeTime ?? StaticValues.knifeChargeTime);
        /// <summary>
        /// ChargeTimes[0] is never waited on, because level 0 is reached on the first tick with
        /// boost.
        /// </summary>
        private int MaxLevel => ChargeTimes.Length - 1;
        public bool BlocksOtherSkills => true;
        public int Level => level;
        public int LevelCount => ChargeTimes.Length;
        /// <summary>
        /// Returns the cumulative share of total charge time (entries 1 and up) reached by a level.
        /// With times {0,1,1,2}, the total is 4, so index 1 gives 0.25, index 2 gives 0.5 and index
        /// 3 gives 1. All-zero steps give 1.
        /// </summary>
        public float LevelFraction(int index)
        {
            float[] times = ChargeTimes;
            float total = 0f;
            for (int i = 1; i < times.Length; i++) total += times[i];
            if (total <= 0f) return 1f;
            float at = 0f;
            for (int i = 1; i <= index && i < times.Length; i++) at += times[i];
            return at / total;
        }

        public float Fill
        {
            get
            {
                if (level < 0) return 0f;
                if (level >= MaxLevel) return 1f;
                // Time-based: each step takes ChargeTimes[level + 1], scaled by attack speed.
                float need = ChargeTimes[level + 1] / Mathf.Max(0.01f, attackSpeedStat);
                // With the times above at level 1, attack speed 1 and a timer of 0.5 s of the 1 s
                // needed, within is 0.5 and Fill is Lerp(0.25, 0.5, 0.5) = 0.375.
                float within = need > 0f ? Mathf.Clamp01(chargeTimer / need) : 1f;
                return Mathf.Lerp(LevelFraction(level), LevelFraction(level + 1), within);
            }
        }

        public override void OnEnter()
        {
            base.OnEnter();
            // Cached for the server-side drain each tick.
            boostLogic = GetComponent<BoostLogic>();
            shots = PsychicProjectiles.For(characterBody);
            characterBody.SetAimTimer(2f);
            SilverAnimator anim = SilverAnimator.Find(GetModelTransform());
            if (Knife) anim?.KnifeStart();
            else { anim?.PrimaryStart(); anim?.PrimaryCharge(); }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            characterBody.SetAimTimer(2f);

            // Without boost the charge pauses: neither the level nor the timer advances, but a
            // release still fires at the current level.
            if (PsychicBlast.HasBoost(characterBody))
            {
                if (level < 0)
                {
                    // The first tick with boost jumps to level 0 and starts the charge loop, whose
                    // sound id OnExit stops.
                    level = 0;
                    chargeSoundId = Util.PlaySound("Play_silver_psych_charge", gameObject);
                    ChargeEffect();
                }
                if (level < MaxLevel)
                {
                    chargeTimer += Time.fixedDeltaTime;
                    // Each step needs ChargeTimes[level + 1] divided by attack speed. Resetting to
                    // 0 discards any overshoot from the last tick.
                    if (chargeTimer >= ChargeTimes[level + 1] / attackSpeedStat)
                    {
                        chargeTimer = 0f;
                        level++;
                        Util.PlaySound("Play_silver_psych_ting", gameObject);
                        ChargeEffect();
                    }
                }
                // Boost drain: cancel the meter's regen, and while still charging also
                // spend 20/s scaled by attack speed and the cooldown cost factor.
                if (NetworkServer.active && boostLogic && boostLogic.boostExists)
                {
                    // Once the level reaches MaxLevel, only the regen term is removed, so the
                    // extra spend stops.
                    float drain = boostLogic.boostRegen;
                    if (level < MaxLevel) drain += StaticValues.psychicOrbBoostPerSecond * attackSpeedStat * PsychicScaling.CooldownCostFactor(characterBody);
                    boostLogic.RemoveBoost(drain * Time.fixedDeltaTime);
                }
            }

            // Releasing either button ends the charge. The authority queues the fire state with
            // the current level and the super flag of the set captured on entry.
            if (isAuthority && (!inputBank.skill1.down || !inputBank.skill2.down))
            {
                handedOff = true;
                bool wasSuper = shots != null && shots.isSuper;
                outer.SetNextState(Knife
                    ? new PsychicKnifeFire { level = level, super = wasSuper }
                    : (EntityState)new PsychicBlastFire { level = level, super = wasSuper });
            }
        }

        /// <summary>
        /// Spawns the level-up or max-level effect at the core, parented to the body. If shots is
        /// null it looks the set up again.
        /// </summary>
        private void ChargeEffect()
        {
            bool max = level >= MaxLevel;
            PsychicProjectiles.Set set = shots ?? PsychicProjectiles.For(characterBody);
            GameObject fx = max ? set.chargeMaxEffect : set.chargeLevelEffect;
            if (fx)
                UnityEngine.Object.Instantiate(fx, characterBody.corePosition, Quaternion.identity, characterBody.transform);
        }

        /// <summary>
        /// If the state ends without a handoff, such as through an interrupt, the authority still
        /// fires at the current level, but only while the body is alive.
        /// </summary>
        public override void OnExit()
        {
            if (chargeSoundId != 0) { AkSoundEngine.StopPlayingID(chargeSoundId); chargeSoundId = 0; }
            if (isAuthority && !handedOff && characterBody && characterBody.healthComponent && characterBody.healthComponent.alive)
            {
                PsychicBlast.FireShot(this, level, shots, Knife);
            }
            // The fire state plays the release animation itself, so it is played here only when
            // there was no handoff.
            if (!handedOff)
            {
                SilverAnimator anim = SilverAnimator.Find(GetModelTransform());
                if (Knife) anim?.KnifeRelease(); else anim?.PrimaryRelease();
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    /// <summary>
    /// Fire state: fires the charged shot once on entry, waits out the end lag, and records the
    /// fire time.
    /// </summary>
    public class PsychicBlastFire : BaseSkillState
    {
        /// <summary>
        /// Public so the charge state can set them before entry; OnSerialize carries them to other
        /// peers.
        /// </summary>
        public int level = -1;
        public bool super;
        private float duration;

        protected virtual bool Knife => false;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = StaticValues.psychicBlastEndLag / Mathf.Max(0.01f, attackSpeedStat);
            // The set is chosen from the super flag passed in, not looked up from the body.
            PsychicProjectiles.Set set = PsychicProjectiles.For(super);
            // Tap is -1; clamp the charged index against this set's charge count.
            int chargeCount = Knife ? (set.knifePrefabs != null ? set.knifePrefabs.Length : 1) : set.orbPrefabs.Length;
            level = Mathf.Clamp(level, -1, chargeCount - 1);
            characterBody.SetAimTimer(2f);
            SilverAnimator anim = SilverAnimator.Find(GetModelTransform());
            if (Knife) { anim?.KnifeRelease(); KnifeSound.Play(gameObject, true); }
            else { anim?.PrimaryRelease(); Util.PlaySound(level < 3 && !super ? "Play_silver_psych_toss" : "Play_silver_psych_throw", gameObject); }

            if (isAuthority)
            {
                PsychicBlast.FireShot(this, level, set, Knife);
            }
            // Written on every peer that runs OnEnter, keyed by body and using Time.time.
            lastChargedFire[characterBody] = Time.time;
        }

        // When each body last fired a charged Blast/Knife; a fresh shot keeps the
        // secondary locked for a short moment.
        internal static readonly System.Collections.Generic.Dictionary<CharacterBody, float> lastChargedFire
            = new System.Collections.Generic.Dictionary<CharacterBody, float>();
        /// <summary>
        /// True for the lockout time after the body's last charged fire. A null body or one with no
        /// entry gives false.
        /// </summary>
        internal static bool SecondaryLocked(CharacterBody body)
            => body && lastChargedFire.TryGetValue(body, out float t) && Time.time - t < StaticValues.psychicChargedSecondaryLockout;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            characterBody.SetAimTimer(2f);
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        /// <summary>
        /// Level is written before super, and OnDeserialize must read them in that same order.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(level); writer.Write(super); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); level = reader.ReadInt32(); super = reader.ReadBoolean(); }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    /// <summary>
    /// The knife variants differ only by the Knife override, which swaps prefabs, damage,
    /// animations and sounds.
    /// </summary>
    public class PsychicKnife : PsychicBlast
    {
        protected override bool Knife => true;
    }

    public class PsychicKnifeCharge : PsychicBlastCharge
    {
        protected override bool Knife => true;
    }

    public class PsychicKnifeFire : PsychicBlastFire
    {
        protected override bool Knife => true;
    }

    // Slap: hold the secondary to wind up, release to swing; a full hold swings charged.
    // With targets held, committing turns it into a throw instead.
    public class PsychicSlap : BaseSkillState
    {
        /// <summary>
        /// Motor velocity captured at commit, later fed to SkillAirStop.Apply.
        /// </summary>
        private Vector3 startVelocity;
        private GameObject handGlow;
        private uint chargeSoundId;
        /// <summary>
        /// Set when Commit switches to the throw; it stops FixedUpdate doing slap work for the rest
        /// of this state.
        /// </summary>
        private bool redirected;
        /// True once the slap has committed to its wind-up.
        public bool Committed { get; private set; }
        /// <summary>
        /// Latches once skill2 is seen up and never clears.
        /// </summary>
        private bool releasedEarly;
        /// <summary>
        /// Subtracted from fixedAge so the air-stop clock starts at commit rather than at entry.
        /// </summary>
        private float commitAge;

        public override void OnEnter()
        {
            base.OnEnter();
        }

        /// <summary>
        /// Runs once, when the combo window has elapsed. With held targets it goes to the throw;
        /// otherwise it sets up the wind-up (velocity, air control, glow, animation).
        /// </summary>
        private void Commit()
        {
            Committed = true;
            if (PsychicHoldController.CountHeld(characterBody) > 0)
            {
                redirected = true;          // started slapping, then fired the toss instead
                // Only the authority switches state; other peers just mark themselves redirected.
                if (isAuthority)
                    outer.SetNextState(new PsychicThrow());
                return;
            }

            startVelocity = characterMotor ? characterMotor.velocity : Vector3.zero;
            commitAge = fixedAge;           // the slap wall check runs on the post-commit clock
            // Give air control back for the swing.
            if (characterMotor)
                characterMotor.disableAirControlUntilCollision = false;
            characterBody.SetAimTimer(2f);
            // The glow is spawned at commit and handed off as a wisp in OnExit.
            handGlow = CreateHandGlow(this);
            SilverAnimator anim = SilverAnimator.Find(GetModelTransform());
            anim?.SlapCharge();
        }

        // Glow shared by the slap states, parented to the right hand so it rides the animation.
        internal static GameObject CreateHandGlow(EntityState state)
        {
            Transform hand = FindHand(state);
            GameObject prefab = PsychicProjectiles.For(state.outer ? state.outer.GetComponent<CharacterBody>() : null).slapHandGlow;
            return prefab && hand ? Object.Instantiate(prefab, hand.position, hand.rotation, hand) : null;
        }

        // Hand it off as a wisp: unparent, let the particles fade out, then clean up.
        internal static void ReleaseHandGlow(GameObject glow)
        {
            if (!glow) return;
            glow.transform.SetParent(null, true);
            foreach (ParticleSystem ps in glow.GetComponentsInChildren<ParticleSystem>())
                ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            Object.Destroy(glow, 0.6f);
        }

        /// <summary>
        /// Searches in order: the animator's "RightHand" bone, then the ChildLocator names, then
        /// every child transform including inactive ones, and finally the model root. It returns
        /// null only when there is no model.
        /// </summary>
        private static Transform FindHand(EntityState state)
        {
            ModelLocator model = state.outer.GetComponent<ModelLocator>();
            Transform modelTransform = model ? model.modelTransform : null;
            if (!modelTransform) return null;
            SilverAnimator anim = SilverAnimator.Find(modelTransform);
            Transform hand = anim ? anim.FindBone("RightHand") : null;
            if (hand) return hand;
            ChildLocator cl = modelTransform.GetComponent<ChildLocator>();
            if (cl)
            {
                string[] names = new[] { "HandR", "Hand_R", "hand.r" };
                foreach (string n in names)
                {
                    Transform t = cl.FindChild(n);
                    if (t) return t;
                }
            }
            foreach (Transform t in modelTransform.GetComponentsInChildren<Transform>(true))
                if (t.name == "Hand_R" || t.name == "hand.r" || t.name == "HandR") return t;
            return modelTransform;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (redirected)
                return;
            // Before committing: the primary cancels back to main, an early release is
            // remembered, and the commit happens after 0.1s.
            if (!Committed)
            {
                if (isAuthority)
                {
                    if (inputBank.skill1.down)      // swap to the other hand mid-hold
                    {
                        outer.SetNextStateToMain();
                        return;
                    }
                    if (!inputBank.skill2.down)
                        releasedEarly = true;
                }
                // On every peer the commit is timed by fixedAge against the combo window, so
                // non-authority copies also reach Commit.
                if (fixedAge < StaticValues.psychicSecondaryComboWindow)
                    return;
                Commit();
                // Checked again because Commit may have redirected on this same tick.
                if (redirected)
                    return;
            }
            characterBody.SetAimTimer(2f);
            // The air stop runs on the post-commit clock, with the same 0.35 and 0.15 values the
            // fire state uses.
            SkillAirStop.Apply(this, startVelocity, fixedAge - commitAge, 0.35f, 0.15f);
            SkillAirStop.FaceAim(this);
            // The charge sound starts once, when fixedAge passes the tap threshold; fixedAge
            // counts from entry, so it includes the combo window.
            if (chargeSoundId == 0 && fixedAge >= StaticValues.psychicSlapTapThreshold)
                chargeSoundId = Util.PlaySound("Play_silver_psych_charge", gameObject);
            if (!isAuthority) return;
            // Reaching the full charge time swings charged whether or not the button is still
            // held.
            if (fixedAge >= StaticValues.psychicSlapChargeTime) { outer.SetNextState(new PsychicSlapFire { charged = true }); return; }
            if (!inputBank.skill2.down) releasedEarly = true;
            // An early release swings uncharged, but not before the minimum charge has passed
            // since entry, so even a quick tap gets a short wind-up.
            if (releasedEarly && fixedAge >= StaticValues.psychicSlapMinCharge)
                outer.SetNextState(new PsychicSlapFire { charged = false });
        }

        public override void OnExit()
        {
            if (chargeSoundId != 0) { AkSoundEngine.StopPlayingID(chargeSoundId); chargeSoundId = 0; }
            ReleaseHandGlow(handGlow);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    /// <summary>
    /// Slap swing: every peer plays the sounds and effect, the server alone finds and damages
    /// targets, and the state ends after the end lag.
    /// </summary>
    public class PsychicSlapFire : BaseSkillState
    {
        public bool charged;
        private float duration;
        private Vector3 startVelocity;
        private GameObject handGlow;

        /// <summary>
        /// The base or charged range is multiplied by the SuperSilver slap-range factor for this
        /// body.
        /// </summary>
        private float Range => (charged ? StaticValues.psychicSlapChargedRange : StaticValues.psychicSlapRange) * SuperSilver.SlapRange(characterBody);
        public override void OnEnter()
        {
            base.OnEnter();
            // Unlike the blast, the end lag is divided by attack speed with no floor.
            duration = StaticValues.psychicSlapEndLag / attackSpeedStat;
            startVelocity = characterMotor ? characterMotor.velocity : Vector3.zero;
            characterBody.SetAimTimer(2f);
            SkillAirStop.FaceAim(this);
            handGlow = PsychicSlap.CreateHandGlow(this);
            SilverAnimator.Find(GetModelTransform())?.SlapFire();
            Fire();
        }

        private void Fire()
        {
            Ray aim = GetAimRay();
            Util.PlaySound("Play_silver_psych_slap", gameObject);
            Util.PlaySound("Play_silver_psych_toss", gameObject);
            PsychicProjectiles.Set set = PsychicProjectiles.For(characterBody);
            GameObject fx = charged ? set.slapEffectCharged : set.slapEffect;
            // The effect is placed 1.5 m along the aim. The false argument keeps it local, and
            // each peer spawns its own copy in OnEnter.
            if (fx)
            {
                EffectData d = new EffectData
                {
                    origin = aim.origin + aim.direction * 1.5f,
                    rotation = Util.QuaternionSafeLookRotation(aim.direction)
                };
                EffectManager.SpawnEffect(fx, d, false);
            }
            if (NetworkServer.active)
                ServerHit(aim);
        }

        private void ServerHit(Ray aim)
        {
            // Nearest-first within 45 deg of the aim, plus any enemy inside a 3 m sphere
            // in front of the body.
            BullseyeSearch search = new BullseyeSearch
            {
                teamMaskFilter = TeamMask.GetEnemyTeams(GetTeam()),
                filterByLoS = true,
                searchOrigin = aim.origin,
                searchDirection = aim.direction,
                sortMode = BullseyeSearch.SortMode.Distance,
                maxDistanceFilter = Range,
                maxAngleFilter = 45f
            };
            // Candidates are gathered before filtering, and the slapper's own object is then
            // removed.
            search.RefreshCandidates();
            search.FilterOutGameObject(gameObject);

            // Copied into a list so the close-sphere hits can be appended to the cone results.
            System.Collections.Generic.List<HurtBox> targets = new System.Collections.Generic.List<HurtBox>(search.GetResults());

            // Close-range sphere: a target just outside the cone or without a clean LoS still counts.
            Vector3 flatAim = new Vector3(aim.direction.x, 0f, aim.direction.z);
            flatAim = flatAim.sqrMagnitude > 0.0001f ? flatAim.normalized : characterBody.transform.forward;
            Vector3 handCenter = characterBody.corePosition + flatAim * StaticValues.psychicSlapCloseForward;
            TeamMask enemies = TeamMask.GetEnemyTeams(GetTeam());
            // The sphere uses the entityPrecise layer and includes trigger colliders.
            foreach (Collider col in Physics.OverlapSphere(handCenter, StaticValues.psychicSlapCloseRadius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                HurtBox hb = col ? col.GetComponent<HurtBox>() : null;
                // Skips colliders without a hurtbox or health, the slapper itself, and any
                // non-enemy team.
                if (!hb || !hb.healthComponent || hb.healthComponent.gameObject == gameObject || !enemies.HasTeam(hb.teamIndex))
                    continue;
                Vector3 flatOff = hb.transform.position - characterBody.corePosition;
                flatOff.y = 0f;
                // Skip anything behind the body along the aim.
                if (flatOff.sqrMagnitude > 0.25f && Vector3.Dot(flatOff.normalized, flatAim) < 0f)
                    continue;
                targets.Add(hb);
            }

            // A HealthComponent found both by the cone and the sphere, or through several
            // hurtboxes, is hit only once; dead ones are skipped.
            var hit = new System.Collections.Generic.HashSet<HealthComponent>();
            foreach (HurtBox target in targets)
            {
                HealthComponent hc = target ? target.healthComponent : null;
                if (!hc || !hc.alive || !hit.Add(hc)) continue;

                Vector3 dir = target.transform.position - aim.origin;
                dir.y = 0f;
                // Knockback runs horizontally from the aim origin to the target. Within 0.1 m it
                // uses the flattened aim instead.
                dir = dir.sqrMagnitude > 0.01f ? dir.normalized : new Vector3(aim.direction.x, 0f, aim.direction.z).normalized;
                DamageInfo info = new DamageInfo
                {
                    attacker = gameObject,
                    inflictor = gameObject,
                    damage = damageStat * (charged ? StaticValues.psychicSlapChargedDamage : StaticValues.psychicSlapDamage),
                    crit = RollCrit(),
                    position = target.transform.position,
                    procCoefficient = StaticValues.psychicSlapProcCoefficient,
                    damageColorIndex = DamageColorIndex.Default,
                    damageType = DamageType.Generic,
                    force = Vector3.zero
                };
                // The hit is tagged as Secondary damage and carries the psychicHoldOnKill modded
                // type.
                info.damageType.damageSource = DamageSource.Secondary;
                DamageAPI.AddModdedDamageType(ref info.damageType, DamageTypes.psychicHoldOnKill);
                // the slap's own hit is kept out of the hold vulnerability
                PsychicHold.suppressVulnerable = true;
                // The finally block clears the flag even if TakeDamage throws, so later damage is
                // not left suppressed.
                try { hc.TakeDamage(info); } finally { PsychicHold.suppressVulnerable = false; }
                // The on-hit and hit-all global events are raised explicitly after the damage is
                // applied.
                GlobalEventManager.instance.OnHitEnemy(info, hc.gameObject);
                GlobalEventManager.instance.OnHitAll(info, hc.gameObject);

                if (hc.body)
                {
                    // The alive check is made after TakeDamage, so it detects a kill by this hit.
                    if (!hc.alive)
                    {
                        // Killed: launch the body along the slap direction on the next frame.
                        CharacterBody victim = hc.body;
                        // A launch happens only if the victim is not already death-suppressed or
                        // launched, not in a vehicle, and launchable.
                        if (!victim.HasBuff(HedgehogUtils.Buffs.suppressDeathBuff)
                            && !victim.HasBuff(HedgehogUtils.Buffs.launchedBuff)
                            && !victim.currentVehicle
                            && HedgehogUtils.Launch.LaunchManager.TargetCanBeLaunched(victim))
                        {
                            victim.AddBuff(HedgehogUtils.Buffs.suppressDeathBuff);
                            // The launch target is 30 m from the core along the horizontal
                            // direction tilted by 0.25 up, about 14 degrees above level.
                            Vector3 launch = victim.corePosition + (dir + Vector3.up * 0.25f).normalized
                                             * 30f;
                            SilverTheHedgehogPlugin.instance.StartCoroutine(PsychicHoldController.LaunchNextFrame(
                                victim, characterBody, launch, damageStat * StaticValues.psychicSlapLaunchDamage, info.crit));
                        }
                    }
                    else
                    {
                        // Push scaled by the target's mass, capped at 400.
                        float mass = 1f;
                        if (hc.body.characterMotor)
                            mass = hc.body.characterMotor.mass;
                        else if (hc.body.rigidbody)
                            mass = hc.body.rigidbody.mass;
                        // The mass is capped before it scales the impulse, so very heavy targets
                        // get the same push as one at the cap.
                        mass = Mathf.Min(mass, StaticValues.psychicSlapMaxMass);
                        Vector3 impulse = dir * StaticValues.psychicSlapKnockSpeed + Vector3.up * StaticValues.psychicSlapLift;
                        hc.TakeDamageForce(impulse * mass, true, true);
                    }
                }
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            characterBody.SetAimTimer(2f);
            // keep the x/z glide from the commit, matched to the slap's wall check
            SkillAirStop.Apply(this, startVelocity, fixedAge, 0.35f, 0.15f);
            SkillAirStop.FaceAim(this);
            if (isAuthority && fixedAge >= duration)
                outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            PsychicSlap.ReleaseHandGlow(handGlow);
            base.OnExit();
        }

        /// <summary>
        /// Uses the lower Skill priority, so states at Skill priority or higher can cut the swing
        /// short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;

        /// <summary>
        /// Charged is sent so other peers' copies use the same range and effect.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(charged);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            charged = reader.ReadBoolean();
        }
    }

    // Toggles the grab mode of the held targets: the server does it directly,
    // a client asks the server to.
    public class PsychicGrabToggle : BaseSkillState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            // Only the authority acts; the server calls the toggle directly and a client sends a
            // ToggleGrabMode message with its core position and forward.
            if (isAuthority)
            {
                if (NetworkServer.active)
                    PsychicHold.ServerToggleGrabMode(characterBody);
                else
                    new PsychicThrowMessage(characterBody.netId, PsychicThrowMessage.Action.ToggleGrabMode,
                        characterBody.corePosition, characterBody.transform.forward).Send(NetworkDestination.Server);
                // Returns to main on the same tick, so the toggle takes no time.
                outer.SetNextStateToMain();
            }
        }

        /// <summary>
        /// Any priority can interrupt this state.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }

}
