// Stand-in for the game's world objects (not the real game): vehicle seats that carry a passenger and eject
// it, special object attributes, chests, the instance tracker, entity locators and the interaction driver.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum Interactability { Disabled, ConditionsNotMet, Available }

    public class CallbackCheck<TResult, TArg> where TResult : struct
    {
        public delegate void CallbackDelegate(TArg argument, ref TResult? resultOverride);
        readonly List<CallbackDelegate> callbacks = new List<CallbackDelegate>();
        public void AddCallback(CallbackDelegate callback) => callbacks.Add(callback);
        public void Clear() => callbacks.Clear();
        public TResult? Evaluate(TArg argument)
        {
            TResult? result = null;
            foreach (var c in callbacks.ToArray()) { c(argument, ref result); if (result.HasValue) break; }
            return result;
        }
    }

    /// <summary>Seats one passenger: a body goes into the seat's passenger state on its Body machine and rides the seat until ejected.</summary>
    public class VehicleSeat : NetworkBehaviour
    {
        public struct PassengerInfo
        {
            public CharacterBody body;
            public Transform transform;
            public InputBankTest inputBank;
            public bool hasCharacterMotor;
        }
        static readonly List<VehicleSeat> seats = new List<VehicleSeat>();
        public SerializableEntityStateType passengerState;
        public Transform seatPosition, exitPosition;
        public float exitVelocityFraction = 1f;
        [NonSerialized] public GameObject passengerBodyObject;
        [NonSerialized] public PassengerInfo passengerInfo;
        [NonSerialized] public readonly CallbackCheck<Interactability, CharacterBody> enterVehicleAllowedCheck = new CallbackCheck<Interactability, CharacterBody>();
        [NonSerialized] public readonly CallbackCheck<Interactability, CharacterBody> exitVehicleAllowedCheck = new CallbackCheck<Interactability, CharacterBody>();
        public bool hasPassenger => passengerBodyObject;
        Transform Seat => seatPosition ? seatPosition : transform;

        void OnEnable() => seats.Add(this);
        void OnDisable() { seats.Remove(this); }
        void OnDestroy() { if (passengerBodyObject) EjectPassenger(); }

        public static VehicleSeat FindVehicleSeatWithPassenger(GameObject passengerBodyObject, VehicleSeat exclude = null)
            => passengerBodyObject ? seats.FirstOrDefault(s => s && s != exclude && s.passengerBodyObject == passengerBodyObject) : null;

        public void AssignPassenger(GameObject bodyObject)
        {
            if (!bodyObject) return;
            if (passengerBodyObject) EjectPassenger();
            passengerBodyObject = bodyObject;
            var body = bodyObject.GetComponent<CharacterBody>();
            passengerInfo = new PassengerInfo { body = body, transform = bodyObject.transform, inputBank = bodyObject.GetComponent<InputBankTest>(), hasCharacterMotor = bodyObject.GetComponent<CharacterMotor>() };
            if (body)
            {
                body.currentVehicle = this;
                var machine = EntityStateMachine.FindByCustomName(bodyObject, "Body");
                var state = EntityStateCatalog.InstantiateState(passengerState);
                if (machine && state != null) machine.SetNextState(state);
            }
            FollowSeat();
        }

        public void EjectPassenger() => EjectPassenger(passengerBodyObject);
        public void EjectPassenger(GameObject bodyObject)
        {
            if (!bodyObject || bodyObject != passengerBodyObject) { passengerBodyObject = null; return; }
            passengerBodyObject = null;
            var body = passengerInfo.body;
            passengerInfo = default;
            // A body already moved on to another seat keeps that seat and its state.
            if (body && body.currentVehicle == this)
            {
                body.currentVehicle = null;
                var machine = EntityStateMachine.FindByCustomName(bodyObject, "Body");
                if (machine && passengerState.stateType != null && machine.state != null && machine.state.GetType() == passengerState.stateType) machine.SetNextStateToMain();
                var motor = body.characterMotor;
                var rb = GetComponent<Rigidbody>();
                if (motor && rb) motor.velocity = rb.velocity * exitVelocityFraction;
            }
            if (exitPosition) bodyObject.transform.position = exitPosition.position;
        }

        void FollowSeat()
        {
            if (!passengerBodyObject) return;
            var motor = passengerBodyObject.GetComponent<CharacterMotor>();
            if (motor) { motor.Motor.SetPosition(Seat.position); motor.velocity = Vector3.zero; }
            else passengerBodyObject.transform.position = Seat.position;
        }
        void FixedUpdate() => FollowSeat();
        void LateUpdate() => FollowSeat();
    }

    public class SpecialObjectAttributes : MonoBehaviour
    {
        public static readonly List<SpecialObjectAttributes> specialObjectAttributes = new List<SpecialObjectAttributes>();
        public bool grabbable = true, isTargetable = true, isVisible = true, locked;
        public bool IsPresent() => isActiveAndEnabled && isVisible;
        void OnEnable() => specialObjectAttributes.Add(this);
        void OnDisable() => specialObjectAttributes.Remove(this);
    }

    public class ChestBehavior : MonoBehaviour
    {
        void OnEnable() => InstanceTracker.Add(this);
        void OnDisable() => InstanceTracker.Remove(this);
    }

    public class PurchaseInteraction : MonoBehaviour
    {
        public string displayNameToken = "";
        public int cost;
    }

    public static class InstanceTracker
    {
        static class Store<T> { internal static readonly List<T> list = new List<T>(); }
        public static List<T> GetInstancesList<T>() where T : MonoBehaviour { Store<T>.list.RemoveAll(x => !x); return Store<T>.list; }
        public static void Add<T>(T instance) where T : MonoBehaviour { if (!Store<T>.list.Contains(instance)) Store<T>.list.Add(instance); }
        public static void Remove<T>(T instance) where T : MonoBehaviour => Store<T>.list.Remove(instance);
        public static bool Any<T>() where T : MonoBehaviour => GetInstancesList<T>().Count > 0;
    }

    public class EntityLocator : MonoBehaviour { public GameObject entity; }

    public class Deployable : MonoBehaviour { }

    /// <summary>Finds what the body could interact with: the nearest chest or purchasable object in reach; hooks run around it.</summary>
    public class InteractionDriver : MonoBehaviour
    {
        public float maxInteractionDistance = 3f;
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        [NonSerialized] public GameObject currentInteractable;
        public GameObject FindBestInteractableObject() => On.RoR2.InteractionDriver.Run(this, self => self.Nearest());
        /// <summary>
        /// Unlike the game, which picks what the aim ray or nearby colliders hit and checks each
        /// object's interactability, this stub ignores aim and interactability. It takes the
        /// closest active chest or purchasable object whose distance from the body's core is within
        /// maxInteractionDistance plus the body's radius.
        /// </summary>
        GameObject Nearest()
        {
            var origin = characterBody ? characterBody.corePosition : transform.position;
            float reach = maxInteractionDistance + (characterBody ? characterBody.radius : 0f);
            var candidates = InstanceTracker.GetInstancesList<ChestBehavior>().Select(c => c.gameObject)
                .Concat(FindObjectsOfType<PurchaseInteraction>().Select(p => p.gameObject));
            return candidates.Where(g => g && g.activeInHierarchy && (g.transform.position - origin).magnitude <= reach)
                .OrderBy(g => (g.transform.position - origin).sqrMagnitude).FirstOrDefault();
        }
        void FixedUpdate() => currentInteractable = FindBestInteractableObject();
    }
}
