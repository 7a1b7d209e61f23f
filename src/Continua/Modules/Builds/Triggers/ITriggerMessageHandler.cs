/*
 * Declares a message handler that is given a trigger context with each message and lists the
 * message types it handles.
 */
using System;
using System.Collections.Generic;
using Continua.Shared.Messaging;

namespace Continua.Modules.Builds.Triggers;

public interface ITriggerMessageHandler
{
    void HandleMessage(IMessage message, ITriggerMessageContext context);

    IEnumerable<Type> HandledMessageTypes { get; }
}
