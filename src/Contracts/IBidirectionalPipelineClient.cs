/*
 * Contract for the client end of a two-way pipeline that carries items of type T: it connects with
 * a number of attempts and a disconnect callback, sends items, and takes received items through
 * one handler.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DRAROLIO.Communication.Contracts.Pipeline
{
    public interface IBidirectionalPipelineClient<T> : IDisposable
    {
        Guid InstanceClientId { get; }
        Task<bool> ConnectToHostAsync(int numberOfAttempts, Action<DisconnectEventInfo> disconnectHandler);
        Task SendDataAsync(T data, Guid? clientId = null, CancellationToken ct = default);
        void SetDataReceivedHandler(Func<T, Guid?, Task> handler);
    }
}
