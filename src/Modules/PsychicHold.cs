/*
 * Runs the server side of a psychic grab-and-throw ability. Initialize clones the HedgehogUtils
 * launch vehicle into two seat-only anchors: one keeps the flight pose for bodies and projectiles,
 * and one has an empty passenger state for objects. Targets are seated in spawned copies of these
 * anchors, and each target's own state lives in PsychicHoldController. MakeVulnerable marks
 * launchable bodies, and TryGrab and the nearest-object and nearest-projectile searches attach
 * targets to a holder after charging boost. ServerReady, ServerGather and ServerThrow pick which
 * held targets to ready, gather or fire. Grab mode registers holders in grabModeHolders, which
 * ServerFixedUpdate polls every fixed step against per-holder cooldown dictionaries.
 */
using EntityStates;
using HedgehogUtils.Boost;
using HedgehogUtils.Launch;
using R2API;
using RoR2;
using SilverTheHedgehog.Components;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace SilverTheHedgehog.Modules
{
    /// <summary>
    /// Every entry point that changes game state first checks NetworkServer.active. The
    /// anchor-spawning paths stay inert until Initialize has filled the prefab fields.
    /// </summary>
    internal static class PsychicHold
    {
        //Veiculo de lancamento do HedgehogUtils clonado para segurar corpos.
        internal static GameObject holdVehiclePrefab;
        internal static bool suppressVulnerable;
        //Versao do veiculo sem o lancamento: serve de ancora para segurar interativaveis, que nao morrem.
        internal static GameObject holdObjectPrefab;

        //Projetil de objeto do jogo, procurado uma vez no catalogo.
        static GameObject thrownObjectPrefab;
        /// <summary>
        /// Set only once the projectile catalog has entries, so a read made before the catalog
        /// loads does not lock in a null result.
        /// </summary>
        static bool thrownObjectSearched;
        //Telemetria (throttled): baus no raio de agarre, com o motivo se nao puderem ser segurados.
        static float nextChestReport;
        /// <summary>
        /// Keys are instance id, state name and reason joined by bars, so each distinct combination
        /// is logged once and a line reappears only when something about that chest changes.
        /// </summary>
        static readonly HashSet<string> chestReports = new HashSet<string>();

        /// <summary>
        /// Counts Special charges beyond the first as maxStock minus one, clamped at zero: a
        /// maxStock of 3 gives 2. A missing holder, locator or special skill gives 0.
        /// </summary>
        internal static int ExtraSpecialStacks(CharacterBody holder)
        {
            var special = holder && holder.skillLocator ? holder.skillLocator.special : null;
            return special ? Mathf.Max(0, special.maxStock - 1) : 0;
        }

        //Multiplicador de custo do segurar: mais cargas de Especial = mais barato, e o cetro corta pela metade.
        internal static float CostMultiplier(CharacterBody holder)
        {
            // Three factors multiply. The stack term is hyperbolic, 1/(1 + r·n), so more stacks
            // keep lowering the cost but never reach zero. With n = 0 it is exactly 1, leaving
            // only the cooldown factor and the scepter halving.
            return 1f / (1f + StaticValues.psychicSpecialCostReductionPerStack * ExtraSpecialStacks(holder))
                   * PsychicScaling.CooldownCostFactor(holder)
                   * (PsychicScaling.HasScepter(holder) ? PsychicScaling.scepterCostMultiplier : 1f);
        }

        //Quantos alvos podem ser segurados ao mesmo tempo: sem limite no Super, senao 8 + pentes + cetro.
        internal static int MaxHeld(CharacterBody holder)
        {
            // Super form returns its fixed cap and ignores magazines and scepter entirely.
            if (SuperSilver.IsSuper(holder)) return StaticValues.superHoldMax;
            // Each SecondarySkillMagazine stack adds one slot; a holder without an inventory adds
            // none.
            int magazines = holder && holder.inventory ? holder.inventory.GetItemCount(RoR2Content.Items.SecondarySkillMagazine) : 0;
            int scepter = PsychicScaling.HasScepter(holder) ? PsychicScaling.scepterExtraHeld : 0;
            return StaticValues.psychicHoldMax + magazines + scepter;
        }

        /// <summary>
        /// Entries are lowercase and Ungrabbable matches them as substrings of the lowered object
        /// name, so any name containing one is rejected.
        /// </summary>
        static readonly string[] ungrabbableNames = //Objetos do mapa que nao podem ser segurados.
        {
            "gong"
        };

        /// <summary>
        /// Must run before any grab. If it returns early, both prefab fields stay null and
        /// MakeVulnerable and the nearest-target grabs return false.
        /// </summary>
        internal static void Initialize()
        {
            if (!LaunchManager.launchProjectilePrefab)
            {
                Log.Error("[Silver] Veiculo de lancamento do HedgehogUtils nao encontrado; segurar corpos desativado.");
                return;
            }
            // The clone is registered for networking, so server-spawned copies appear on clients.
            var obj = PrefabAPI.InstantiateClone(LaunchManager.launchProjectilePrefab, "SilverPsychicHold", true);
            // The launch controller, hitbox group, hitbox child and every collider are stripped so
            // the anchor deals no launch damage and collides with nothing. DestroyImmediate
            // removes them now rather than at frame end, so the second clone below is made without
            // them.
            UnityEngine.Object.DestroyImmediate(obj.GetComponent<LaunchProjectileController>());
            var hitboxGroup = obj.GetComponent<HitBoxGroup>();
            if (hitboxGroup) UnityEngine.Object.DestroyImmediate(hitboxGroup);
            var hitbox = obj.transform.Find("Hitbox");
            if (hitbox) UnityEngine.Object.DestroyImmediate(hitbox.gameObject);
            // The true argument includes colliders on inactive children as well.
            foreach (var col in obj.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(col);
            var rb = obj.GetComponent<Rigidbody>();
            if (rb)
            {
                // Kinematic and gravity-free, so the anchor moves only when its transform is set,
                // not by physics.
                rb.isKinematic = true;
                rb.useGravity = false;
                rb.interpolation = RigidbodyInterpolation.None;
            }
            var seat = obj.GetComponent<VehicleSeat>();
            // Seated bodies take HedgehogUtils' Launched state; exit velocity fraction is zeroed
            // for passengers leaving the seat.
            seat.passengerState = new SerializableEntityStateType(typeof(Launched)); //pose de voo do HedgehogUtils
            seat.exitVelocityFraction = 0f;
            obj.AddComponent<PsychicHoldController>();
            holdVehiclePrefab = obj;

            // Cloned from the already stripped and controller-equipped prefab, so it inherits all
            // of that. Only its passenger state is replaced with an empty one, so seated objects
            // are not forced into a body pose.
            var objectManequim = PrefabAPI.InstantiateClone(obj, "SilverPsychicHoldObject", true);
            objectManequim.GetComponent<VehicleSeat>().passengerState = new SerializableEntityStateType();
            holdObjectPrefab = objectManequim;
        }

        /// <summary>
        /// Only readies a target when none is readied yet, always with gather index 0.
        /// </summary>
        internal static void ServerReady(CharacterBody holder)
        {
            if (!NetworkServer.active || !holder) return;
            if (PsychicHoldController.FindReadied(holder)) return;
            var corpse = PsychicHoldController.PickNext(holder);
            if (corpse) corpse.ServerSetReadied(0);
        }

        /// <summary>
        /// The first call readies a target; later calls add a random held target, using the current
        /// gathered count as its index, so indices run 0, 1, 2 as the cluster grows.
        /// </summary>
        internal static void ServerGather(CharacterBody holder)
        {
            if (!NetworkServer.active || !holder) return;
            if (!PsychicHoldController.FindReadied(holder))
            {
                ServerReady(holder);
                return;
            }
            var corpse = PsychicHoldController.PickRandom(holder);
            if (corpse) corpse.ServerSetReadied(PsychicHoldController.CountGathered(holder));
        }

        /// <summary>
        /// The aim point is the first world or precise-hurtbox hit within 200 units, ignoring
        /// triggers, or else the point 200 units along the normalized direction.
        /// </summary>
        internal static void ServerThrow(CharacterBody holder, Vector3 origin, Vector3 direction)
        {
            if (!NetworkServer.active || !holder) return;
            direction = direction.normalized;
            var aimPoint = origin + direction * 200f;
            if (Physics.Raycast(origin, direction, out var ray, 200f,
                LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore))
                aimPoint = ray.point;
            var gathered = PsychicHoldController.GetGathered(holder);
            //2+ alvos reunidos viram uma bola; senao arremessa o alvo pronto.
            if (gathered.Count >= 2 && PsychicProjectiles.For(holder).ballPrefab)
            {
                ServerThrowBall(holder, gathered, aimPoint, direction);
                return;
            }
            // With nothing readied it falls back to PickNext, so a throw can still fire a held
            // target. Damage is holder damage times that target's own coefficient, and crit is
            // rolled once here.
            var corpse = PsychicHoldController.FindReadied(holder) ?? PsychicHoldController.PickNext(holder);
            if (corpse) corpse.ServerThrow(aimPoint, holder.damage * corpse.ThrowDamageCoefficient, holder.RollCrit());
        }

        //Quantos projeteis a bola lancada reuniu.
        internal static event Action<CharacterBody, int> onServerBallThrown;

        /// <summary>
        /// Builds one projectile from every gathered member. Callers pass at least two members,
        /// which keeps the centroid division below valid.
        /// </summary>
        static void ServerThrowBall(CharacterBody holder, List<PsychicHoldController> gathered,
            Vector3 aimPoint, Vector3 fallbackDirection)
        {
            int count = gathered.Count;
            int interactables = 0;
            // The count sent to listeners is of members whose isProjectile flag is set, not of all
            // members.
            foreach (var member in gathered) if (member && member.isProjectile) interactables++;
            // Wrapped so an exception in a listener is logged and the throw still completes.
            try
            {
                onServerBallThrown?.Invoke(holder, interactables);
            }
            catch (Exception e)
            {
                Log.Error("[Silver] conquista da bola: " + e);
            }
            Vector3 origin = Vector3.zero;
            foreach (var corpse in gathered) origin += corpse.transform.position;
            origin /= count;
            var direction = aimPoint - origin;
            // If the centroid sits within 0.1 units of the aim point (squared distance below
            // 0.01), the direction would be near zero, so the holder's aim direction is used
            // instead.
            if (direction.sqrMagnitude < 0.01f) direction = fallbackDirection;
            direction.Normalize();

            var ball = UnityEngine.Object.Instantiate(PsychicProjectiles.For(holder).ballPrefab, origin,
                Util.QuaternionSafeLookRotation(direction));
            // Owner and team are set before NetworkServer.Spawn so the projectile spawns already
            // belonging to the holder.
            ball.GetComponent<RoR2.Projectile.ProjectileController>().owner = holder.gameObject;
            var team = ball.GetComponent<TeamFilter>();
            if (team && holder.teamComponent) team.teamIndex = holder.teamComponent.teamIndex;
            // One crit roll is shared by the damage component and the ball component.
            var crit = holder.RollCrit();
            var damage = ball.GetComponent<RoR2.Projectile.ProjectileDamage>();
            float coefficient = 0f;
            // Coefficients add up, so members of 1, 1 and 2 give holder damage × 4 × the ball
            // multiplier.
            foreach (var corpse in gathered) coefficient += corpse.BallDamageCoefficient;
            damage.damage = holder.damage * coefficient * StaticValues.psychicBallDamageMultiplier;
            damage.crit = crit;
            // Force is zeroed and the color reset to default, whatever the prefab carries.
            damage.force = 0f;
            damage.damageColorIndex = DamageColorIndex.Default;
            // Radius grows linearly with member count, base + perItem × count, then scales by the
            // Super blast factor.
            ball.GetComponent<RoR2.Projectile.ProjectileImpactExplosion>().blastRadius =
                (StaticValues.psychicBallRadiusBase + StaticValues.psychicBallRadiusPerItem * count) * SuperSilver.BlastRadius(holder);
            var interactCollider = ball.GetComponent<SphereCollider>();
            // Takes 60% of the cluster radius for this count, but never less than the prefab's own
            // collider radius and never more than the configured maximum.
            if (interactCollider) interactCollider.radius = Mathf.Clamp(PsychicHoldController.ClusterRadius(count) * 0.6f,
                interactCollider.radius, StaticValues.psychicBallMaxColliderRadius);
            var bola = ball.GetComponent<PsychicBallProjectile>();
            bola.attacker = holder;
            bola.crit = crit;
            // Members are handed to the ball before it spawns.
            bola.members.AddRange(gathered);
            NetworkServer.Spawn(ball);
            // After the spawn, each member gets its index and the total so it can place itself in
            // the ball.
            for (int i = 0; i < count; i++) gathered[i].ServerJoinBall(ball, i, count);
        }

        /// <summary>
        /// Returns true only when it actually seats the target and adds suppressDeathBuff. That
        /// buff then makes repeat calls on the same body return false, so a body is never marked
        /// twice.
        /// </summary>
        internal static bool MakeVulnerable(CharacterBody target)
        {
            if (!NetworkServer.active || !holdVehiclePrefab || !target) return false;
            if (target.HasBuff(HedgehogUtils.Buffs.suppressDeathBuff) || target.HasBuff(HedgehogUtils.Buffs.launchedBuff) ||
                target.currentVehicle) return false;
            // Bodies HedgehogUtils refuses to launch are neither seated nor buffed.
            if (!LaunchManager.TargetCanBeLaunched(target)) return false; //boss etc: nao trava nem marca
            var veiculo = UnityEngine.Object.Instantiate(holdVehiclePrefab, target.corePosition, Quaternion.identity);
            // Setup runs before AssignPassenger and Spawn, so the controller is configured by the
            // time the target is seated and the anchor replicates.
            veiculo.GetComponent<PsychicHoldController>().ServerSetupVulnerable(StaticValues.psychicVulnerableDuration);
            veiculo.GetComponent<VehicleSeat>().AssignPassenger(target.gameObject);
            target.AddBuff(HedgehogUtils.Buffs.suppressDeathBuff);
            NetworkServer.Spawn(veiculo);
            return true;
        }

        /// <summary>
        /// Fails when the target is already held or the holder is at MaxHeld. Without BoostLogic,
        /// or with boost absent, the grab is free and records no reserve.
        /// </summary>
        internal static bool TryGrab(PsychicHoldController corpse, CharacterBody holder)
        {
            if (!NetworkServer.active || !corpse || corpse.IsHeld || !holder) return false;
            if (PsychicHoldController.CountHeld(holder) >= MaxHeld(holder)) return false;
            float boostCost = 0f;
            var logic = holder.GetComponent<BoostLogic>();
            if (logic && logic.boostExists)
            {
                // Grab cost plus throw reserve is charged up front. The grab is refused if the
                // meter would end below the floor fraction of its maximum. With costs of 10 and 5
                // and a multiplier of 0.5, 7.5 is removed and 2.5 is passed on as the reserve.
                float cost = (StaticValues.psychicGrabBoostCost + StaticValues.psychicThrowBoostReserve) * CostMultiplier(holder);
                if (logic.boostMeter - cost < logic.maxBoostMeter * StaticValues.psychicGrabBoostFloor) return false;
                logic.RemoveBoost(cost);
                boostCost = StaticValues.psychicThrowBoostReserve * CostMultiplier(holder);
            }
            corpse.ServerAttach(holder, boostCost);
            return true;
        }

        /// <summary>
        /// Scans the projectile catalog lazily on first use. Every prefab carrying
        /// ThrownObjectProjectileController is logged. The first match is kept unless a later one's
        /// name contains "Drifter", which replaces it.
        /// </summary>
        internal static GameObject ThrownObjectPrefab
        {
            get
            {
                if (!thrownObjectSearched && ProjectileCatalog.projectilePrefabCount > 0)
                {
                    thrownObjectSearched = true;
                    for (int i = 0; i < ProjectileCatalog.projectilePrefabCount; i++)
                    {
                        var prefab = ProjectileCatalog.GetProjectilePrefab(i);
                        if (!prefab || !prefab.GetComponent<RoR2.Projectile.ThrownObjectProjectileController>()) continue;
                        Log.Info("[Silver] projetil de objeto do jogo: " + prefab.name);
                        if (!thrownObjectPrefab || prefab.name.Contains("Drifter")) thrownObjectPrefab = prefab;
                    }
                    // A failed scan is not retried, because the searched flag is already set.
                    if (!thrownObjectPrefab) Log.Error("[Silver] projetil de objeto do jogo nao encontrado; interagiveis so pousam no chao.");
                }
                return thrownObjectPrefab;
            }
        }

        /// <summary>
        /// Case-insensitive substring match against ungrabbableNames.
        /// </summary>
        static bool Ungrabbable(GameObject target)
        {
            var name = target.name.ToLowerInvariant();
            foreach (var banned in ungrabbableNames)
                if (name.Contains(banned)) return true;
            return false;
        }

        //Baus pulam as flags de grabbable/targetable/visible/present; os demais interativaveis precisam delas.
        static bool CanGrabInteractable(SpecialObjectAttributes attributes)
        {
            // Checks run from cheapest to costliest. Chests skip the attribute flags and the
            // presence check, but every candidate must pass the name ban, be active and have no
            // CharacterBody. It must also not be held, not be regrab-blocked, and not sit in a
            // seat. Bodies are handled by CanGrabHazard instead.
            if (!attributes) return false;
            var target = attributes.gameObject;
            bool isChest = target.GetComponent<RoR2.ChestBehavior>();
            if (!isChest && (!attributes.grabbable || !attributes.isTargetable || !attributes.isVisible)) return false;
            if (!isChest && !attributes.IsPresent()) return false;
            if (Ungrabbable(target)) return false;
            if (!target.activeInHierarchy || target.GetComponent<CharacterBody>()) return false;
            if (PsychicHoldController.heldInteractables.Contains(target)) return false;
            if (PsychicHoldController.RegrabBlocked(target)) return false;
            if (VehicleSeat.FindVehicleSeatWithPassenger(target, null)) return false; //assento ocupado = ja segurado
            //Bau sem visual so vale se nenhum mod que esconde baus estiver carregado.
            if (HasVisibleRenderer(target)) return true;
            // An object with no visible renderer passes only if it is a chest and no chest-hiding
            // mod was found; an invisible non-chest is always rejected.
            return isChest && string.IsNullOrEmpty(SilverTheHedgehogPlugin.FindChestHidingMod());
        }

        //Procura um renderer ligado (sem contar particulas) no alvo ou no modelo dele.
        static bool HasVisibleRenderer(GameObject target)
        {
            // The search skips inactive children, disabled or force-hidden renderers, and particle
            // renderers.
            foreach (var renderer in target.GetComponentsInChildren<Renderer>())
                if (renderer && renderer.enabled && !renderer.forceRenderingOff &&
                    !(renderer is ParticleSystemRenderer)) return true;
            var modelLocator = target.GetComponent<RoR2.ModelLocator>();
            var model = modelLocator ? modelLocator.modelTransform : null;
            // A model that is already a child of the target was covered by the first loop, so only
            // a model outside the target's hierarchy is searched again.
            if (model && !model.IsChildOf(target.transform))
                foreach (var renderer in model.GetComponentsInChildren<Renderer>())
                    if (renderer && renderer.enabled && !renderer.forceRenderingOff &&
                        !(renderer is ParticleSystemRenderer)) return true;
            return false;
        }

        //Motivo curto de um bau rejeitado, para o log de telemetria.
        static string ChestRejectReason(RoR2.ChestBehavior chestBehavior)
        {
            // Diagnostic only. When the chest has no attributes, it reports the names of any
            // attributes found on a parent or child to show where they sit.
            var chest = chestBehavior.gameObject;
            var attributes = chest.GetComponent<SpecialObjectAttributes>();
            if (!attributes)
            {
                var parentAttributes = chest.GetComponentInParent<SpecialObjectAttributes>();
                var childAttributes = chest.GetComponentInChildren<SpecialObjectAttributes>(true);
                return "sem SpecialObjectAttributes (pai: " + (parentAttributes ? parentAttributes.name : "nao")
                    + ", filho: " + (childAttributes ? childAttributes.name : "nao") + ")";
            }
            bool visible = HasVisibleRenderer(chest);
            int renderers = 0, enabled = 0, forced = 0;
            // Unlike HasVisibleRenderer, this count includes inactive children, so the
            // enabled-of-total figure shows what is hidden.
            foreach (var r in chest.GetComponentsInChildren<Renderer>(true))
            {
                renderers++;
                if (r.enabled && r.gameObject.activeInHierarchy) enabled++;
                if (r.forceRenderingOff) forced++;
            }
            var modelLocator = chest.GetComponent<RoR2.ModelLocator>();
            string model = modelLocator && modelLocator.modelTransform
                ? modelLocator.modelTransform.name + (modelLocator.modelTransform.IsChildOf(chest.transform) ? " (filho)" : " (fora)")
                : "sem modelo";
            // Ends with the real CanGrabInteractable verdict, so the line shows both the inputs
            // and the outcome.
            return $"enabled={attributes.enabled} grabbable={attributes.grabbable} locked={attributes.locked}"
                + $" present={attributes.IsPresent()} visible={attributes.isVisible} active={chest.activeInHierarchy}"
                + $" renderers={visible} ({enabled}/{renderers} ligados, {forced} forceRenderingOff, modelo {model})"
                + $" held={PsychicHoldController.heldInteractables.Contains(chest)} regrabBlocked={PsychicHoldController.RegrabBlocked(chest)}"
                + $" vehicle={VehicleSeat.FindVehicleSeatWithPassenger(chest, null) != null} canGrab={CanGrabInteractable(attributes)}";
        }

        /// <summary>
        /// Runs at most once per second of fixed time. Within a run, only chests inside the grab
        /// reach are examined.
        /// </summary>
        static void ReportNearbyChests(CharacterBody holder, float reach)
        {
            if (Time.fixedTime < nextChestReport) return;
            nextChestReport = Time.fixedTime + 1f;
            foreach (var chest in InstanceTracker.GetInstancesList<RoR2.ChestBehavior>())
            {
                if (!chest) continue;
                if ((chest.transform.position - holder.corePosition).sqrMagnitude > reach * reach) continue;
                var machine = chest.GetComponent<RoR2.EntityStateMachine>();
                var state = machine && machine.state != null ? machine.state.GetType().Name : "?";
                var reason = ChestRejectReason(chest);
                var key = chest.GetInstanceID() + "|" + state + "|" + reason;
                if (chestReports.Add(key)) //uma linha por bau/estado/motivo
                    Log.Info("[Silver] bau perto: " + chest.name + " (estado " + state + "): " + reason);
            }
        }

        //Corpos sem mestre (objetos destrutiveis, neutros) tambem podem ser segurados.
        static bool CanGrabHazard(CharacterBody body)
        {
            // Only masterless, living bodies that are not already in a vehicle qualify.
            if (!body || body.master || !body.healthComponent || !body.healthComponent.alive) return false;
            if (body.currentVehicle) return false;
            // Accepts neutral-team bodies, and bodies of any team whose name contains
            // "Destructible".
            if ((!body.teamComponent || body.teamComponent.teamIndex != TeamIndex.Neutral)
                && !body.name.Contains("Destructible")) return false;
            var target = body.gameObject;
            if (Ungrabbable(target) || PsychicHoldController.heldInteractables.Contains(target)
                || PsychicHoldController.RegrabBlocked(target)) return false;
            if (VehicleSeat.FindVehicleSeatWithPassenger(target, null)) return false;
            // A body without a model, or with an inactive model, is rejected because nothing would
            // be visible while held.
            return body.modelLocator && body.modelLocator.modelTransform
                && body.modelLocator.modelTransform.gameObject.activeInHierarchy; //sem visual nao serve
        }

        //Segura o interativavel (ou corpo sem mestre) mais perto dentro do alcance, se houver.
        static bool TryGrabNearestInteractable(CharacterBody holder)
        {
            // Three passes share one squared best distance, so the nearest candidate across
            // objects, disabled-attribute chests and masterless bodies wins. A tie keeps the
            // earlier candidate because the comparison is strict.
            if (!holdObjectPrefab || PsychicHoldController.CountHeld(holder) >= MaxHeld(holder)) return false;
            float range = StaticValues.psychicInteractableGrabRadius * SuperSilver.GrabRange(holder) + holder.radius; //Silver grande segura tudo de mais longe
            // Chest telemetry runs on every call, even when nothing ends up grabbed.
            ReportNearbyChests(holder, range);
            float bestDistance = range * range;
            GameObject target = null;
            foreach (var attributes in SpecialObjectAttributes.specialObjectAttributes)
            {
                if (!attributes) continue;
                float distance = (attributes.transform.position - holder.corePosition).sqrMagnitude;
                if (distance >= bestDistance || !CanGrabInteractable(attributes)) continue;
                bestDistance = distance;
                target = attributes.gameObject;
            }
            //Baus com SpecialObjectAttributes desativado nao entram na lista acima.
            foreach (var chest in InstanceTracker.GetInstancesList<RoR2.ChestBehavior>())
            {
                if (!chest) continue;
                var attributes = chest.GetComponent<SpecialObjectAttributes>();
                // Chests whose attributes are enabled were already considered in the first pass,
                // so only disabled ones are checked here.
                if (!attributes || attributes.enabled) continue;
                float distance = (attributes.transform.position - holder.corePosition).sqrMagnitude;
                if (distance >= bestDistance || !CanGrabInteractable(attributes)) continue;
                bestDistance = distance;
                target = attributes.gameObject;
            }
            foreach (var body in CharacterBody.readOnlyInstancesList)
            {
                // The holder is skipped so it cannot grab itself.
                if (!body || body == holder) continue;
                float distance = (body.corePosition - holder.corePosition).sqrMagnitude;
                if (distance >= bestDistance || !CanGrabHazard(body)) continue;
                bestDistance = distance;
                target = body.gameObject;
            }
            if (!target) return false;
            float boostCost = 0f;
            var logic = holder.GetComponent<BoostLogic>();
            if (logic && logic.boostExists)
            {
                // Objects are charged the projectile grab and reserve costs, not the body costs,
                // with the same floor rule as TryGrab.
                float cost = (StaticValues.psychicProjectileGrabBoostCost + StaticValues.psychicProjectileThrowBoostReserve) * CostMultiplier(holder);
                if (logic.boostMeter - cost < logic.maxBoostMeter * StaticValues.psychicGrabBoostFloor) return false;
                logic.RemoveBoost(cost);
                boostCost = StaticValues.psychicProjectileThrowBoostReserve * CostMultiplier(holder);
            }
            // The object anchor is set up, seated, attached, and only then spawned, so clients
            // receive a fully configured hold.
            var obj = UnityEngine.Object.Instantiate(holdObjectPrefab, target.transform.position, Quaternion.identity);
            var corpse = obj.GetComponent<PsychicHoldController>();
            corpse.ServerSetupInteractable(target);
            obj.GetComponent<VehicleSeat>().AssignPassenger(target);
            corpse.ServerAttach(holder, boostCost);
            NetworkServer.Spawn(obj);
            return true;
        }

        //Segura o projetil inimigo mais perto dentro do alcance, se houver; nada preso, plantado ou implantavel.
        static bool TryGrabNearestProjectile(CharacterBody holder)
        {
            // Also returns false when the holder has no team component, since team filtering needs
            // it.
            if (!holdVehiclePrefab || PsychicHoldController.CountHeld(holder) >= MaxHeld(holder)
                || !holder.teamComponent) return false;
            TeamIndex team = holder.teamComponent.teamIndex;
            float range = StaticValues.psychicProjectileGrabRadius * SuperSilver.GrabRange(holder) + holder.radius; //Silver grande segura tudo de mais longe
            float bestDistance = range * range;
            RoR2.Projectile.ProjectileController target = null;
            foreach (var projectile in InstanceTracker.GetInstancesList<RoR2.Projectile.ProjectileController>())
            {
                // Skips same-team, undeletable, already captured, parented, damageless and
                // deployable projectiles.
                if (!projectile || projectile.cannotBeDeleted || !projectile.teamFilter || projectile.teamFilter.teamIndex == team
                    || PsychicHoldController.IsCaptured(projectile.gameObject) //ja esta sendo segurado
                    || projectile.transform.parent || !projectile.GetComponent<RoR2.Projectile.ProjectileDamage>()
                    || projectile.GetComponent<Deployable>()) continue;
                var stick = projectile.GetComponent<RoR2.Projectile.ProjectileStickOnImpact>();
                // Projectiles already stuck on impact are skipped.
                if (stick && stick.stuck) continue;
                float distance = (projectile.transform.position - holder.corePosition).sqrMagnitude;
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                target = projectile;
            }
            if (!target) return false;
            float boostCost = 0f;
            var logic = holder.GetComponent<BoostLogic>();
            if (logic && logic.boostExists)
            {
                float cost = (StaticValues.psychicProjectileGrabBoostCost + StaticValues.psychicProjectileThrowBoostReserve) * CostMultiplier(holder);
                if (logic.boostMeter - cost < logic.maxBoostMeter * StaticValues.psychicGrabBoostFloor) return false;
                logic.RemoveBoost(cost);
                boostCost = StaticValues.psychicProjectileThrowBoostReserve * CostMultiplier(holder);
            }
            // Projectiles use the body anchor, and setup receives the holder. No AssignPassenger
            // call is made here, unlike the object path.
            var obj = UnityEngine.Object.Instantiate(holdVehiclePrefab, target.transform.position, Quaternion.identity);
            var corpse = obj.GetComponent<PsychicHoldController>();
            corpse.ServerSetupProjectile(target.gameObject, holder);
            corpse.ServerAttach(holder, boostCost);
            NetworkServer.Spawn(obj);
            return true;
        }

        internal static void ServerToggleGrabMode(CharacterBody holder)
        {
            if (!NetworkServer.active || !holder) return;
            // Flips the mode based on whether the holder currently has the grab-mode buff.
            ServerSetGrabMode(holder, !holder.HasBuff(Buffs.psychicGrabModeBuff));
        }

        //Ligar adiciona o buff e registra o portador; desligar remove o buff, limpa os cooldowns e solta tudo.
        internal static void ServerSetGrabMode(CharacterBody holder, bool on)
        {
            // Turning on is idempotent: at most one buff stack and one registry entry. Turning off
            // strips every buff stack, clears all three cooldowns and drops every held target.
            if (on) { if (!holder.HasBuff(Buffs.psychicGrabModeBuff)) holder.AddBuff(Buffs.psychicGrabModeBuff); if (!grabModeHolders.Contains(holder)) grabModeHolders.Add(holder); }
            else { while (holder.HasBuff(Buffs.psychicGrabModeBuff)) holder.RemoveBuff(Buffs.psychicGrabModeBuff); grabModeHolders.Remove(holder); nextGrabTime.Remove(holder); nextProjectileGrabTime.Remove(holder); nextInteractableGrabTime.Remove(holder); ServerDropAll(holder); }
        }

        internal static void ServerDropAll(CharacterBody holder)
        {
            // Drops each held target that still exists.
            var held = PsychicHoldController.GetHeldCopy(holder);
            foreach (var corpse in held) if (corpse) corpse.ServerDrop();
        }

        /// <summary>
        /// Holders polled by ServerFixedUpdate; entries leave when the mode is turned off or the
        /// holder dies or loses the buff.
        /// </summary>
        static readonly List<CharacterBody> grabModeHolders = new List<CharacterBody>();
        static readonly Dictionary<CharacterBody, float> nextGrabTime = new Dictionary<CharacterBody, float>(); //cooldown de corpo vulneravel
        static readonly Dictionary<CharacterBody, float> nextProjectileGrabTime = new Dictionary<CharacterBody, float>(); //cooldown de projetil
        static readonly Dictionary<CharacterBody, float> nextInteractableGrabTime = new Dictionary<CharacterBody, float>(); //cooldown de objeto

        //Agarre automatico dos portadores com o modo ligado, no servidor.
        internal static void ServerFixedUpdate()
        {
            // Iterates backwards because both RemoveAt and ServerSetGrabMode(false) remove the
            // current entry, and removing at or above i leaves lower indices valid.
            if (!NetworkServer.active || grabModeHolders.Count == 0) return;
            for (int i = grabModeHolders.Count - 1; i >= 0; i--)
            {
                var holder = grabModeHolders[i];
                // Dead, destroyed or buffless holders are only unregistered here; their cooldown
                // entries are left as they are.
                if (!holder || !holder.healthComponent || !holder.healthComponent.alive
                    || !holder.HasBuff(Buffs.psychicGrabModeBuff)) { grabModeHolders.RemoveAt(i); continue; }
                var logic = holder.GetComponent<BoostLogic>();
                // An empty meter (0.01 or less) turns the whole mode off, which also drops
                // everything held.
                if (logic && logic.boostExists && logic.boostMeter <= 0.01f) { ServerSetGrabMode(holder, false); continue; } //sem boost: desliga
                // Cooldowns are set only after a successful grab, so a failed search retries on
                // the very next step. Objects use a fixed 0.25 s interval.
                if (!nextProjectileGrabTime.TryGetValue(holder, out float projectileCooldown) || Time.fixedTime >= projectileCooldown)
                { if (TryGrabNearestProjectile(holder)) nextProjectileGrabTime[holder] = Time.fixedTime + StaticValues.psychicProjectileGrabInterval; }
                if (!nextInteractableGrabTime.TryGetValue(holder, out float interactableCooldown) || Time.fixedTime >= interactableCooldown)
                { if (TryGrabNearestInteractable(holder)) nextInteractableGrabTime[holder] = Time.fixedTime + 0.25f; }
                // The body cooldown skips only the body search; the projectile and object grabs
                // above have already run this step.
                if (nextGrabTime.TryGetValue(holder, out float cooldown) && Time.fixedTime < cooldown) continue; //cooldown do segurar perto
                PsychicHoldController candidate = null;
                float bestDistance = float.MaxValue;
                foreach (var corpse in PsychicHoldController.vulnerable)
                {
                    if (!corpse || corpse.IsHeld || !corpse.Passenger) continue;
                    // Reach adds the holder's radius and the passenger's bestFitRadius to the
                    // scaled grab radius, so larger bodies can be taken from further away.
                    float reach = StaticValues.psychicGrabRadius * SuperSilver.GrabRange(holder) + holder.radius + corpse.Passenger.bestFitRadius;
                    float distance = (corpse.transform.position - holder.corePosition).sqrMagnitude;
                    if (distance > reach * reach || distance >= bestDistance) continue;
                    bestDistance = distance;
                    candidate = corpse;
                }
                // The body cooldown starts only if TryGrab succeeds, so a grab refused for lack of
                // boost or free slots retries on the next step.
                if (candidate && TryGrab(candidate, holder)) nextGrabTime[holder] = Time.fixedTime + StaticValues.psychicGrabInterval;
            }
        }
    }
}
