/*
 * Base class for component groups: it authenticates the group, registers it with the service, and
 * then creates and loads a list of component types in order. The auth token is static, so every
 * group uses the token from the most recent authentication, and LoadList refuses to run without a
 * valid one. Required order: LoadBase (authenticate, register, mark Loaded), then the subclass's
 * LoadGroup, which can call LoadList. UnloadGroup and UnloadBase reverse those steps.
 */
using System;
using System.Collections.Generic;
using DALTALIX.Interface;
using DALTALIX.Log;
using DALTALIX.Storage;
using DALTALIX.Utility;
using System.Security.Cryptography;
using DALTALIX.Auth;

namespace DALTALIX
{
    public abstract class ComponentGroupAbstract : IComponentGroup
    {

        public ComponentGroupAbstract(string objName, DALTALIXFeature feature, LogCat log)
        {
            // New groups start in Unload with Low sensitivity; Level and GroupType keep their
            // defaults until set.
            State = ComponentState.Unload;
            ObjectName = objName;
            Feature = feature;
            LCat = log;
            Sensitivity = eSensitivity.Low;
        }

        /// <summary>
        /// Shared by all instances; each AuthComponent call replaces it, so one group's failed
        /// authentication stops LoadList for every group.
        /// </summary>
        static DALTALIX.Auth.AuthToken g_authToken;

        public Boolean IsAuthenticated { get { return g_authToken != null && g_authToken.IsValid(true); } }

        public string ObjectName
        {get; protected set;}

        /// <summary>
        /// Feature of the component group.
        /// </summary>
        public DALTALIXFeature Feature
        {get; protected set;}

	    /// Log type for class
        public DALTALIX.Log.LogCat LCat
        {get; protected set;}
        /// <summary>
        /// Always Undefined; it is not tied to LCat.
        /// </summary>
        public DALTALIX.Log.LogCat LCat2
        { get { return LogCat.Undefined; } }


            /// CoreProtection setting on how much we worry about this process
            /// Setting this high, will save cachedEncryptedAuthHash and generally watch it closely
        public eSensitivity Sensitivity
        {get; protected set;}

        /// <summary>
        /// Current state of the component.
        /// </summary>
        public ComponentState State { get; protected set; }

        /// <summary>
        /// Gets the level of the current component.
        /// </summary>
        public Int32 Level { get; set; }

        /// <summary>
        /// Gets the type of component group. Null generally indicates all.
        /// </summary>
        public string GroupType { get; set; }

        /// <summary>
        /// Attempt to load all the classes in the list.
        /// </summary>
        /// <param name="loadList">Array of Load methods by order</param>
        /// <returns>TRUE if all methods loaded successfully</returns>
        protected Boolean LoadList(params Type[] loadList)
        {
            Boolean success = true;
            // Without a valid token nothing is created and false is returned; with a valid token
            // and an empty list the result is true.
            if (g_authToken == null || g_authToken.IsValid(false) == false)
            {
                return false;
            }

            foreach (Type item in loadList)
            {
                try
                {
                    // Each type needs a public parameterless constructor and must implement
                    // IComponent; a failure of either is caught below and ends the list. Each
                    // component is handed this group in Load.
                    IComponent comp = (IComponent)Activator.CreateInstance(item);
                    Service.Log.Write(LogSeverity.Debug, LogCat.EventProcessor, "Load List: Component: {0}", comp.ObjectName);
                    success = comp.Load(this);
                    
                    if (success == false)
                    {
                        Service.Log.Write(LogSeverity.Debug, LogCat.EventProcessor, "Load List: {0} Load failed", comp.ObjectName);
                        // Loading stops at the first failure, so later types are never created;
                        // components already loaded are not unloaded here.
                        break;
                    }
                }
                catch (Exception e)
                {
                    Service.Log.Write(LogSeverity.Debug, LogCat.EventProcessor, e, "Load List: {0} Exception Loading", ObjectName, item.FullName);
                    success = false;
                    break;
                }
            }
            Service.Log.Write(LogSeverity.Debug, LogCat.EventProcessor, "Load List: {0}, complete: {1}", ObjectName, success);
            return success;
        }


        /// <summary>
        /// Perform any required unload action(s).  
        /// It should be overrided in child, call base, then unload objects
        /// </summary>
        public virtual void UnloadGroup()
        {
            // Returns the group to the Loaded state that LoadBase set; only UnloadBase moves it to
            // Unload.
            State = ComponentState.Loaded;
        }

        #region IComponent Members

        public abstract Boolean LoadGroup();
        #endregion

        #region IComponentGroup Members

        Boolean AuthComponent(Authenticate p)
        {
            ComponentAuth authenticateComponent = new ComponentAuth();
            // A new token is created on every call and replaces the shared one before the request
            // completes.
            g_authToken = new AuthToken();
            g_authToken.AuthenticationRequest(p, new Package(authenticateComponent.Package), new Munge(authenticateComponent.Munge));
            if (g_authToken.IsValid(false) == false)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Load a group of objects
        /// </summary>
        /// <returns>TRUE if successful.</returns>
        public virtual Boolean LoadBase(Authenticate p)
        {
            // If authentication fails the group is neither registered nor marked Loaded.
            if (!AuthComponent( p ))
                return false;
            Service.Component.RegisterGroup(this);

            State = ComponentState.Loaded;

            return true;
        }

        public virtual void UnloadBase()
        {
            // Unregisters before changing state; UnloadGroup is not called here.
            Service.Component.UnregisterGroup(this);
            State = ComponentState.Unload;
        }

        #endregion
    }
}
