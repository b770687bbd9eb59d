namespace MisaTro.TelteVan.Rpc.Commands
{
    /// <summary>
    /// Implementations are added through RpcCommandDispatcher.Register, one per command type.
    /// </summary>
    public interface IRpcCommandHandler<TCommand> where TCommand : RpcCommand
    {
        Task HandleAsync(TCommand command);
    }
}
