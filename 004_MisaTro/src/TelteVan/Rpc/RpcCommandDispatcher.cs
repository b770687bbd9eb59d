/*
 * Routes each deserialized command to the handler registered for its exact runtime type, and logs
 * a warning with the raw action when none is registered.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using MisaTro.TelteVan.Rpc.Commands;
using MisaTro.Util;

namespace MisaTro.TelteVan.Rpc
{
    public sealed class RpcCommandDispatcher
    {
        private readonly Dictionary<Type, Func<RpcCommand, Task>> _handlers = new();

        public void Register<TCommand>(
            IRpcCommandHandler<TCommand> handler)
            where TCommand : RpcCommand
        {
            // Registering the same command type again replaces the earlier handler; the cast
            // succeeds because DispatchAsync looks handlers up by that same exact type.
            _handlers[typeof(TCommand)] =
                cmd => handler.HandleAsync((TCommand)cmd);
        }

        public async Task DispatchAsync(RpcCommand command)
        {
            if (_handlers.TryGetValue(command.GetType(), out var handler))
            {
                await handler(command);
            }
            else
            {
                Log.Warn("Unknown command. action=" + command.RawAction);
            }
        }
    }
}
