// Stand-in for the game's state machines (RoR2): EntityStateMachine, NetworkStateMachine, EntityStateCatalog.
using System;
using System.Collections.Generic;
using EntityStates;
using UnityEngine;

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType;
        public SerializableEntityStateType mainStateType;
        private EntityState nextState;

        public EntityState state { get; private set; }

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            if (!gameObject) return null;
            foreach (EntityStateMachine machine in gameObject.GetComponents<EntityStateMachine>())
                if (machine.customName == customName) return machine;
            return null;
        }

        private void Awake()
        {
            state = null;
            nextState = null;
        }

        private void Start()
        {
            if (state != null || nextState != null) return;
            EntityState initial = EntityStateCatalog.InstantiateState(initialStateType);
            if (initial != null) SetState(initial);
        }

        public void SetState(EntityState newState)
        {
            if (newState == null) return;
            nextState = null;
            newState.outer = this;
            state?.OnExit();
            state = newState;
            state.OnEnter();
        }

        public void SetNextState(EntityState newNextState)
        {
            if (newNextState == null) return;
            newNextState.outer = this;
            nextState = newNextState;
        }

        public void SetNextStateToMain()
        {
            SetNextState(EntityStateCatalog.InstantiateState(mainStateType));
        }

        public bool CanInterruptState(InterruptPriority interruptPriority)
        {
            EntityState current = nextState ?? state;
            return current == null || current.GetMinimumInterruptPriority() <= interruptPriority;
        }

        public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (!CanInterruptState(interruptPriority)) return false;
            SetNextState(newNextState);
            return true;
        }

        public bool HasPendingState()
        {
            return nextState != null;
        }

        private void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }

        // A pending state is entered on the next fixed step, after the camera has followed this frame's aim.
        private void Update()
        {
            state?.Update();
        }

        private void OnDestroy()
        {
            state?.OnExit();
            state = null;
        }
    }

    /// <summary>
    /// In this stub the component only holds its list of machines and does nothing with it; the
    /// game's NetworkStateMachine sends their state changes over the network.
    /// </summary>
    public class NetworkStateMachine : MonoBehaviour
    {
        [SerializeField]
        private EntityStateMachine[] stateMachines = Array.Empty<EntityStateMachine>();
    }

    public static class EntityStateCatalog
    {
        // Field values the game configures per state type (prefabs, camera parameters), applied to every new instance.
        private static readonly Dictionary<Type, Action<EntityState>> configurations = new Dictionary<Type, Action<EntityState>>();

        internal static void SetConfiguration(Type stateType, Action<EntityState> configure)
        {
            configurations[stateType] = configure;
        }

        public static EntityState InstantiateState(Type stateType)
        {
            if (stateType == null || !typeof(EntityState).IsAssignableFrom(stateType) || stateType.IsAbstract)
            {
                Debug.LogError("EntityStateCatalog: cannot instantiate state type " + (stateType != null ? stateType.FullName : "null"));
                return null;
            }
            Templates.Ensure();
            EntityState state = (EntityState)Activator.CreateInstance(stateType);
            if (configurations.TryGetValue(stateType, out Action<EntityState> configure)) configure(state);
            return state;
        }

        public static EntityState InstantiateState(SerializableEntityStateType serializableStateType)
        {
            return InstantiateState(serializableStateType.stateType);
        }
    }
}
