// Stand-in for the platform's provider client library, which is not shipped. This file declares
// the callback signature that ClientApiJson.RegisterEvent accepts.
using System;

namespace Ipf;

/// <summary>
/// Callback for a provider event: the registered path, the event name or payload, and the
/// context passed at registration.
/// </summary>
public delegate void EventCallbackDelegate(string path, string eventName, IntPtr context);
