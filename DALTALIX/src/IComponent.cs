/*
 * The contracts of the component model that ComponentManagerAbstract registers: a component
 * names itself and its feature (IComponentBase), is loaded by its group (IComponent), and is
 * started, paused, continued and unloaded by the manager (IComponentMin). Groups authenticate and
 * load their components; providers take policy over events.
 */
using System;
using DALTALIX.Event;

namespace DALTALIX
{
    /// <summary>
    /// Load states of a component or a group.
    /// </summary>
    public enum ComponentState
    {
        Unload,
        Loaded,
        Running,
        Paused
    }

    /// <summary>
    /// A log source that belongs to a feature.
    /// </summary>
    public interface IComponentBase : ILogSource
    {
        DALTALIXFeature Feature { get; }
    }

    /// <summary>
    /// A component its group creates and loads.
    /// </summary>
    public interface IComponent : IComponentBase
    {
        bool Load(IComponentGroup group);
    }

    /// <summary>
    /// What the manager drives through the init phases.
    /// </summary>
    public interface IComponentMin : IComponentBase
    {
        ComponentState State { get; }
        void Start(string phase);
        void Pause();
        void Continue();
        void Unload();
    }

    public interface IHostedComponent : IComponentMin
    {
    }

    public interface IArbitrator : IComponentMin
    {
    }

    public interface IEnforcer : IComponentMin
    {
    }

    /// <summary>
    /// A component that takes its policy over the policy events.
    /// </summary>
    public interface IPolicyProvider : IComponentMin, IComponent, IEventConsumer, IEventProducer
    {
        bool ForkThread { get; }
    }
}
