/*
 * Declares a callback type that receives one IPC push-state session.
 */
using H.Pipes;
using H.Pipes.AccessControl;

using ObmeLor.Core;
using ObmeLor.Server;

namespace ObmeLor.IPC;

public delegate void IPCPollEvent(IPCPushState.Session session);
