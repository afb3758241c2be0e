/*
 * The contract of a component group: an authenticated set of components of one feature, which
 * the component manager registers and loads (see ComponentGroupAbstract).
 */
using System;

namespace DALTALIX
{
    /// <summary>
    /// An authenticated set of components of one feature.
    /// </summary>
    public interface IComponentGroup : IComponentBase
    {
        ComponentState State { get; }
        Int32 Level { get; set; }
        string GroupType { get; set; }
        Boolean IsAuthenticated { get; }
        Boolean LoadBase(Authenticate p);
        Boolean LoadGroup();
        void UnloadGroup();
        void UnloadBase();
    }
}
