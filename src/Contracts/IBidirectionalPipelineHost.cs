/*
 * Contract for the host end of a two-way pipeline that carries items of type T: it starts, checks
 * or aborts hosting, lists and removes active clients, reports changes to that list through a
 * callback, sends items with an optional client id, and takes received items through one handler.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DRAROLIO.Communication.Contracts.Pipeline
{
    public interface IBidirectionalPipelineHost<T> : IDisposable
    {
        Task BeginHostingAsync();
        bool IsHosting();
        void Abort();
        IEnumerable<Guid> GetActiveClientIds();
        void SetClientsChangedHandler(Action<IList<Guid>> clientsChanged);
        bool RemoveActiveClient(Guid clientId);
        Task SendDataAsync(T data, Guid? clientID = default, CancellationToken ct = default);
        void SetDataReceivedHandler(Func<T, Guid?, Task> handler);
    }
}
