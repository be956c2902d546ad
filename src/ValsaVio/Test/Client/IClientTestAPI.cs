/*
 * Declares what a test harness uses to drive a client: reading tile and view names, listing tiles,
 * pressing keys, jumping to zoom space and taking screenshots; IDeviceTestServer receives that API
 * in Start and has a settable Port.
 */
using System;
using System.Drawing;

namespace ValsaVio.Test.Client
{
    public enum ClientKey
    {
        KEYPAD_ZERO = 0,
        KEYPAD_UPPER_LEFT = 1,
        KEYPAD_UPPER_MIDDLE = 2,
        KEYPAD_UPPER_RIGHT = 3,
        KEYPAD_LEFT = 4,
        KEYPAD_CENTER = 5,
        KEYPAD_RIGHT = 6,
        KEYPAD_LOWER_LEFT = 7,
        KEYPAD_LOWER_MIDDLE = 8,
        KEYPAD_LOWER_RIGHT = 9,
        DPAD_UP = 10,
        DPAD_DOWN = 11,
        DPAD_LEFT = 12,
        DPAD_RIGHT = 13,
        DPAD_ACTION = 14,
        SOFTKEY_LEFT = 15,
        SOFTKEY_RIGHT = 16
    };

    /// <summary>
    /// Extends IEventSource, so the same object also lets sinks register for its named events.
    /// </summary>
    public interface IClientTestAPI : IEventSource
    {
        String TileName {get;}
        String GetCurrentTileId();
        String ViewName {get;}
        String GetTileList();
        void InjectKey(ClientKey key);
        void GoToZoomSpace();
        Image GetScreenshot();
     
    }

    public interface IDeviceTestServer
    {
        int Port { get; set; }
        void Start(IClientTestAPI testApi);
        void Stop();
    }
}
