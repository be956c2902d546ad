/*
 * Declares named-event publishing: RegisterEvent returns an untyped handle that UnregisterEvent
 * takes back, and FireEvent passes a name and argument array.
 */
using System;

namespace ValsaVio.Test.Client
{
    public interface IEventSink
    {
        void ProcessEvent(Object container, String eventName, Object[] args);
    }

    public interface IEventSource
    {
        Object RegisterEvent(String eventName, IEventSink sink);
        void UnregisterEvent(Object handle);
        void FireEvent(String eventName, Object[] args);
        String[] GetEventList();
        void Stop();
    
    }
}
