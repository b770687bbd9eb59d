// Copy of 004_MisaTro/src/TelteVan/Rpc/IRpcCommandHandler.cs in dorvovik's namespace (the same receiver serves both processes).
using dorvovik.TelteVan.Rpc.Commands;

namespace dorvovik.TelteVan.Rpc
{
    /// <summary>
    /// Rpcコマンドを処理するハンドラ
    /// </summary>
    /// <typeparam name="TCommand">型</typeparam>
    public interface IRpcCommandHandler<in TCommand> where TCommand : RpcCommand
    {
        /// <summary>
        /// TCommand is contravariant, so a handler of a base command accepts derived commands.
        /// </summary>
        Task HandleAsync(TCommand command);
    }
}
