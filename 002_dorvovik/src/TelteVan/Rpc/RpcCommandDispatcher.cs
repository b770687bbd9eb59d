// Copy of 004_MisaTro/src/TelteVan/Rpc/RpcCommandDispatcher.cs in dorvovik's namespace (the same receiver serves both processes).
using System;
using System.Collections.Generic;
using System.Text.Json;
using dorvovik.TelteVan.Rpc.Commands;
using dorvovik.Util;

namespace dorvovik.TelteVan.Rpc
{
    public sealed class RpcCommandDispatcher
    {
        /// <summary>
        /// Keyed by the exact runtime type, so a subclass of a registered command is not routed to
        /// its base type's handler.
        /// </summary>
        private readonly Dictionary<Type, Func<RpcCommand, Task>> _handlers = new();

        public void Register<TCommand>(
            IRpcCommandHandler<TCommand> handler)
            where TCommand : RpcCommand
        {
            // Registering the same command type again replaces the earlier handler.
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
                // Actions not listed on RpcCommand deserialise as the base type and end up here.
                Log.Warn("Unknown command. action=" + command.RawAction);
            }
        }
    }
}
