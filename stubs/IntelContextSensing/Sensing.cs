// Stand-in for the Intel Context Sensing SDK: the sensing session that holds listeners and turns providers on and off.
using com.intel.context.item;
using com.intel.context.listeners;
using com.intel.context.providers;
using com.intel.context.providers.voip;
using System;
using System.Collections.Generic;

namespace com.intel.context
{
    public class Sensing
    {
        private readonly object sync = new object();
        private readonly Dictionary<ContextType, List<IContextListener>> listeners = new Dictionary<ContextType, List<IContextListener>>();
        private readonly Dictionary<ContextType, VoipProvider> providers = new Dictionary<ContextType, VoipProvider>();
        private bool started;

        public void Start()
        {
            lock (sync)
            {
                started = true;
            }
        }

        public void Stop()
        {
            lock (sync)
            {
                foreach (var provider in providers.Values)
                {
                    provider.Stop();
                }
                providers.Clear();
                started = false;
            }
        }

        public void AddContextTypeListener(ContextType type, IContextListener listener)
        {
            lock (sync)
            {
                var typeListeners = ListenersOf(type);
                lock (typeListeners)
                {
                    typeListeners.Add(listener);
                }
            }
        }

        public void EnableSensing(ContextType type, IProviderOptions options)
        {
            lock (sync)
            {
                if (!started)
                {
                    throw new InvalidOperationException("Sensing is not started");
                }
                if (providers.TryGetValue(type, out var running) && running.IsOn)
                {
                    return;
                }
                providers[type] = new VoipProvider(ListenersOf(type));
            }
        }

        public void DisableSensing(ContextType type)
        {
            lock (sync)
            {
                if (providers.TryGetValue(type, out var provider))
                {
                    provider.Stop();
                    providers.Remove(type);
                }
            }
        }

        private List<IContextListener> ListenersOf(ContextType type)
        {
            if (!listeners.TryGetValue(type, out var typeListeners))
            {
                typeListeners = listeners[type] = new List<IContextListener>();
            }
            return typeListeners;
        }
    }
}
