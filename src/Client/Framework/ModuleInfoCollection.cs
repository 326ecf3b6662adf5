/*
 * Keeps one multicast delegate per event name on the shared DefaultModule. Subscribing adds a
 * handler to that name's delegate. Raising reads the delegate under the lock but invokes it
 * outside it, on the raising thread, so handlers that subscribe again do not run under the lock.
 * Raising a name with no subscribers does nothing.
 */
using System;
using System.Collections.Generic;

namespace PELDEBEX.Client.Framework
{
    public static class ModuleInfoCollection
    {
        public static ModuleInfo DefaultModule { get; } = new ModuleInfo();
    }

    public class ModuleInfo
    {
        private readonly Dictionary<string, EventHandler> handlersByEvent = new Dictionary<string, EventHandler>();

        public void SubscribeEvent(string eventName, EventHandler handler)
        {
            lock (handlersByEvent)
            {
                handlersByEvent.TryGetValue(eventName, out var handlers);
                // For a new name handlers is null, and null + handler gives just handler.
                handlersByEvent[eventName] = handlers + handler;
            }
        }

        public void RaiseSupportedEvent(string eventName, object sender, EventArgs args)
        {
            EventHandler handlers;
            lock (handlersByEvent)
            {
                handlersByEvent.TryGetValue(eventName, out handlers);
            }
            handlers?.Invoke(sender, args);
        }
    }
}
