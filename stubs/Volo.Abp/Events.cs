// Stand-in for ABP's distributed event bus (Volo.Abp.EventBus.Distributed), run in process:
// published events wait in the request's queue until its unit of work has saved, then each handler runs.
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Uow;

namespace Volo.Abp.EventBus
{
    public interface IEventHandler
    {
    }
}

namespace Volo.Abp.EventBus.Distributed
{
    public interface IDistributedEventHandler<in TEvent> : Volo.Abp.EventBus.IEventHandler
    {
        Task HandleEventAsync(TEvent eventData);
    }

    public interface IDistributedEventBus
    {
        Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete = true, bool useOutbox = true) where TEvent : class;
        Task PublishAsync(Type eventType, object eventData, bool onUnitOfWorkComplete = true, bool useOutbox = true);
    }

    public class InProcessDistributedEventBus : IDistributedEventBus
    {
        private readonly Queue<(Type Type, object Data)> _pending = new();

        public Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete = true, bool useOutbox = true) where TEvent : class
            => PublishAsync(typeof(TEvent), eventData, onUnitOfWorkComplete, useOutbox);

        /// <summary>
        /// Both flags are ignored: every event is queued until DeliverPendingAsync drains it,
        /// whereas ABP publishes at once when onUnitOfWorkComplete is false and, with an outbox
        /// configured, stores the event there when useOutbox is true.
        /// </summary>
        public Task PublishAsync(Type eventType, object eventData, bool onUnitOfWorkComplete = true, bool useOutbox = true)
        {
            lock (_pending) _pending.Enqueue((eventType, eventData));
            return Task.CompletedTask;
        }

        /// <summary>Runs every handler of each waiting event, saving after each, until none is left.</summary>
        public async Task DeliverPendingAsync(IServiceProvider provider, IUnitOfWork unitOfWork)
        {
            while (true)
            {
                (Type Type, object Data) next;
                lock (_pending)
                {
                    if (_pending.Count == 0) return;
                    next = _pending.Dequeue();
                }
                var handlerType = typeof(IDistributedEventHandler<>).MakeGenericType(next.Type);
                var method = handlerType.GetMethod(nameof(IDistributedEventHandler<object>.HandleEventAsync));
                foreach (var handler in provider.GetServices(handlerType))
                {
                    await (Task)method.Invoke(handler, new[] { next.Data });
                    await unitOfWork.SaveChangesAsync();
                }
            }
        }
    }
}

namespace Volo.Abp.Uow
{
    /// <summary>
    /// Declares only SaveChangesAsync, unlike ABP's IUnitOfWork, which also offers CompleteAsync
    /// and RollbackAsync.
    /// </summary>
    public interface IUnitOfWork
    {
        Task SaveChangesAsync(CancellationToken cancellationToken = default);
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Interface)]
    public class UnitOfWorkAttribute : Attribute
    {
    }

    /// <summary>The request's unit of work: saves the request's DbContext.</summary>
    public class DbContextUnitOfWork : IUnitOfWork
    {
        private readonly IServiceProvider _provider;

        public DbContextUnitOfWork(IServiceProvider provider)
        {
            _provider = provider;
        }

        public async Task SaveChangesAsync(CancellationToken cancellationToken = default)
        {
            var dbContext = _provider.GetService<Microsoft.EntityFrameworkCore.DbContext>();
            if (dbContext != null)
                await dbContext.SaveChangesAsync(cancellationToken);
        }
    }
}
