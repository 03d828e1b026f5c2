/*
 * Stores WorkflowCore workflow instances, event subscriptions, events, scheduled commands and
 * execution errors through one SqlSugar client, with this single class serving all of the engine's
 * persistence interfaces. Each method converts between engine models and persisted entities with
 * ToPersistable and To… extension methods, then runs one query or command. Workflow writes save
 * the instance, its execution pointers and their extension attributes together as one navigation
 * graph. Ids are strings in the engine and are parsed to Guid before every lookup, and new records
 * get a fresh Guid string set on the model before insert. Workflow and command times are compared
 * as UTC tick counts, while event and subscription times are compared as DateTime values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BelraNo.Bpm.Data.Entitys;
using Newtonsoft.Json;
using SqlSugar;
using WorkflowCore.Interface;
using WorkflowCore.Models;
using WorkflowCore.Models.LifeCycleEvents;

namespace BelraNo.Bpm.Services
{
    public class WorkflowPersistenceProvider : IPersistenceProvider, IWorkflowRepository, ISubscriptionRepository, IEventRepository, IScheduledCommandRepository
    {
        /// <summary>
        /// The one client shared by every method; only the per-command deletes in ProcessCommands
        /// use a copy of it.
        /// </summary>
        private ISqlSugarClient db;

        public WorkflowPersistenceProvider(ISqlSugarClient dbClient)
        {
            this.db = dbClient;
        }
        public async Task<string> CreateNewWorkflow(WorkflowInstance workflow, CancellationToken cancellationToken = default)
        {
            // The Id is set on the model before ToPersistable, so the stored row carries it and
            // the caller's object gets it too.
            workflow.Id = Guid.NewGuid().ToString();
            // Include and ThenInclude make the insert cover the workflow row, every execution
            // pointer and each pointer's extension attributes.
            await db.InsertNav(workflow.ToPersistable()).Include(x => x.ExecutionPointers).ThenInclude(x=>x.ExtensionAttributes).ExecuteCommandAsync();
            return workflow.Id;
        }

        public async Task PersistWorkflow(WorkflowInstance workflow, CancellationToken cancellationToken = default)
        {
            // A string that is not a valid Guid throws here, before any query runs.
            Guid uid = new Guid(workflow.Id);
            // The stored graph is loaded with its pointers and attributes so that ToPersistable
            // can map the engine model onto the existing rows.
            var existingEntity = await db.Queryable<PersistedWorkflow>().Where(x => x.InstanceId == uid).Includes(it => it.ExecutionPointers, it => it.ExtensionAttributes).FirstAsync(cancellationToken);
            // When cancellation is requested during the load, the method returns without writing
            // and without throwing.
            if (!cancellationToken.IsCancellationRequested)
            {
                var persistable = workflow.ToPersistable(existingEntity);
                await  db.UpdateNav(persistable).Include(x => x.ExecutionPointers).ThenInclude(x=>x.ExtensionAttributes).ExecuteCommandAsync();
            }
        }

        public async Task PersistWorkflow(WorkflowInstance workflow, List<EventSubscription> subscriptions, CancellationToken cancellationToken = default)
        {
            // The workflow is saved before its subscriptions are inserted, as two separate
            // commands.
            await PersistWorkflow(workflow, cancellationToken);
            // Each subscription model gets a new Id as Select runs, and ToList forces that to
            // happen before the insert.
            await db.Insertable(subscriptions.Select(sub => { sub.Id = Guid.NewGuid().ToString(); return sub.ToPersistable(); }).ToList()).ExecuteCommandAsync(cancellationToken);
        }

        public async Task<IEnumerable<string>> GetRunnableInstances(DateTime asAt, CancellationToken cancellationToken = default)
        {
            // NextExecution is stored as a tick count, so asAt is turned into UTC ticks to compare
            // like with like.
            long now = asAt.ToUniversalTime().Ticks;
            // Instances with no NextExecution are never returned, and neither are instances whose
            // status is not Runnable.
            var raw = await db.Queryable<PersistedWorkflow>().Where(x => x.NextExecution.HasValue && x.NextExecution <= now && x.Status == WorkflowStatus.Runnable).Select(x => x.InstanceId).ToListAsync(cancellationToken);
            return raw.Select(s => s.ToString()).ToList(); 
        }
        /// <summary>
        /// Each filter is applied only when its argument is supplied; for example, skip 20 and take
        /// 10 return the 21st to 30th matching rows in whatever order the database yields, since no
        /// ordering is set.
        /// </summary>
        public async Task<IEnumerable<WorkflowInstance>> GetWorkflowInstances(WorkflowStatus? status, string type, DateTime? createdFrom, DateTime? createdTo, int skip, int take)
        {
            var rawResult = await
                db.Queryable<PersistedWorkflow>()
                    .Includes(wf => wf.ExecutionPointers, ep => ep.ExtensionAttributes)
                    .WhereIF(status.HasValue, x => x.Status == status.Value)
                    .WhereIF(!string.IsNullOrEmpty(type), x => x.WorkflowDefinitionId == type)
                    .WhereIF(createdFrom.HasValue, x => x.CreateTime >= createdFrom.Value)
                    .WhereIF(createdTo.HasValue, x => x.CreateTime <= createdTo.Value)
                    .Skip(skip).Take(take).ToListAsync();
            // The conversion is lazy and runs each time the caller enumerates the result.
            return rawResult.Select((PersistedWorkflow item) => item.ToWorkflowInstance());
        }

        public async Task<WorkflowInstance> GetWorkflowInstance(string Id, CancellationToken cancellationToken = default)
        {
            var uid = new Guid(Id);
            var raw = await db.Queryable<PersistedWorkflow>()
                .Includes(wf => wf.ExecutionPointers, ep => ep.ExtensionAttributes)
                .FirstAsync(x => x.InstanceId == uid, cancellationToken);
            // Returns null when no workflow has that id.
            return raw == null ? null : raw.ToWorkflowInstance();
        }

        public async Task<IEnumerable<WorkflowInstance>> GetWorkflowInstances(IEnumerable<string> ids, CancellationToken cancellationToken = default)
        {
            // The Guids are parsed lazily, so a malformed id throws while the query is built, and
            // the Contains becomes an IN filter.
            IEnumerable<Guid> uids = ids.Select(i => new Guid(i));
            return (await db.Queryable<PersistedWorkflow>()
                .Includes(wf => wf.ExecutionPointers, ep => ep.ExtensionAttributes)
                .Where(x => uids.Contains(x.InstanceId))
                .ToListAsync(cancellationToken)).Select(x => x.ToWorkflowInstance());
        }

        public async Task<string> CreateEventSubscription(EventSubscription subscription, CancellationToken cancellationToken = default)
        {
            subscription.Id = Guid.NewGuid().ToString();
            await db.Insertable(subscription.ToPersistable()).ExecuteCommandAsync(cancellationToken);
            return subscription.Id;
        }

        public async Task<IEnumerable<EventSubscription>> GetSubscriptions(string eventName, string eventKey, DateTime asOf, CancellationToken cancellationToken = default)
        {
            // Normalised to UTC so that subscriptions made at or before this moment match.
            asOf = asOf.ToUniversalTime();
            var raw = await db.Queryable<PersistedSubscription>()
                   .Where(x => x.EventName == eventName && x.EventKey == eventKey && x.SubscribeAsOf <= asOf)
                   .ToListAsync(cancellationToken);
            return raw.Select(x => x.ToEventSubscription());
        }

        public async Task TerminateSubscription(string eventSubscriptionId, CancellationToken cancellationToken = default)
        {
            Guid uid = new Guid(eventSubscriptionId);
            // An id with no matching row deletes nothing and raises no error.
            await db.Deleteable<PersistedSubscription>().Where(x => x.SubscriptionId == uid).ExecuteCommandAsync(cancellationToken);
        }

        public async Task<EventSubscription> GetSubscription(string eventSubscriptionId, CancellationToken cancellationToken = default)
        {
            Guid uid = new Guid(eventSubscriptionId);
            var raw = await db.Queryable<PersistedSubscription>().FirstAsync(x => x.SubscriptionId == uid, cancellationToken);
            return raw == null ? null : raw.ToEventSubscription();
        }

        public async Task<EventSubscription> GetFirstOpenSubscription(string eventName, string eventKey, DateTime asOf, CancellationToken cancellationToken = default)
        {
            // A subscription counts as open while ExternalToken is null, which
            // SetSubscriptionToken changes and ClearSubscriptionToken restores; asOf is used here
            // as passed, without UTC conversion.
            var raw = await db.Queryable<PersistedSubscription>().FirstAsync(x => x.EventName == eventName && x.EventKey == eventKey && x.SubscribeAsOf <= asOf && x.ExternalToken == null, cancellationToken);
            return raw == null ? null : raw.ToEventSubscription();
        }

        public async Task<bool> SetSubscriptionToken(string eventSubscriptionId, string token, string workerId, DateTime expiry, CancellationToken cancellationToken = default)
        {
            Guid uid = new Guid(eventSubscriptionId);
            // The three SetColumns calls form one UPDATE, and the method reports true whatever
            // number of rows changed.
            await db.Updateable<PersistedSubscription>().SetColumns(it => it.ExternalToken == token).SetColumns(it=>it.ExternalWorkerId==workerId).SetColumns(it=>it.ExternalTokenExpiry==expiry).Where(x => x.SubscriptionId == uid).ExecuteCommandAsync(cancellationToken);
            return true;
        }

        public async Task ClearSubscriptionToken(string eventSubscriptionId, string token, CancellationToken cancellationToken = default)
        {
            Guid uid = new Guid(eventSubscriptionId);
            // Nulls the token, worker and expiry together, so the subscription is open again for
            // GetFirstOpenSubscription.
            await db.Updateable<PersistedSubscription>().SetColumns(it => it.ExternalToken == null).SetColumns(it => it.ExternalWorkerId == null).SetColumns(it => it.ExternalTokenExpiry == null).Where(x => x.SubscriptionId == uid).ExecuteCommandAsync(cancellationToken);
        }

        public async Task<string> CreateEvent(Event newEvent, CancellationToken cancellationToken = default)
        {
            newEvent.Id = Guid.NewGuid().ToString();
            await db.Insertable(newEvent.ToPersistable()).ExecuteCommandAsync(cancellationToken);
            return newEvent.Id;
        }

        public async Task<Event> GetEvent(string id, CancellationToken cancellationToken = default)
        {
            Guid uid = new Guid(id);
            var raw = await db.Queryable<PersistedEvent>().FirstAsync(x => x.EventId == uid, cancellationToken);
            return raw == null ? null : raw.ToEvent();
        }

        public async Task<IEnumerable<string>> GetRunnableEvents(DateTime asAt, CancellationToken cancellationToken = default)
        {
            DateTime now = asAt.ToUniversalTime();
            // IsProcessed != true matches both false and null, so events whose flag was never set
            // still count as runnable.
            return (await db.Queryable<PersistedEvent>().Where(x => x.IsProcessed != true)
                .Where(x => x.EventTime <= now).Select(x => x.EventId).ToListAsync(cancellationToken)).Select(x => x.ToString());
        }

        public async Task<IEnumerable<string>> GetEvents(string eventName, string eventKey, DateTime asOf, CancellationToken cancellationToken = default)
        {
            // Matches events at or after asOf, unlike GetRunnableEvents, which looks backwards,
            // and asOf is not converted to UTC.
            return (await db.Queryable<PersistedEvent>().Where(x => x.EventName == eventName && x.EventKey == eventKey)
                .Where(x => x.EventTime >= asOf).Select(x => x.EventId).ToListAsync(cancellationToken)).Select(x=>x.ToString());
        }

        public async Task MarkEventProcessed(string id, CancellationToken cancellationToken = default)
        {
            Guid uid = new Guid(id);
            await db.Updateable<PersistedEvent>().SetColumns(it=>it.IsProcessed==true).Where(x => x.EventId == uid).ExecuteCommandAsync(cancellationToken);
        }

        public async Task MarkEventUnprocessed(string id, CancellationToken cancellationToken = default)
        {
            Guid uid = new Guid(id);
            // Resetting the flag makes the event eligible again for GetRunnableEvents.
            await db.Updateable<PersistedEvent>().SetColumns(it => it.IsProcessed == false).Where(x => x.EventId == uid).ExecuteCommandAsync(cancellationToken);
        }

        public async Task ScheduleCommand(ScheduledCommand command)
        {
            await db.Insertable(command.ToPersistable()).ExecuteCommandAsync();
        }
        public async Task ProcessCommands(DateTimeOffset asOf, Func<ScheduledCommand, Task> action, CancellationToken cancellationToken = default)
        {
            // The comparison is strict: a command whose ExecuteTime equals asOf in UTC ticks waits
            // for the next pass. Rows are fetched before cancellation is checked.
            var raw = await db.Queryable<PersistedScheduledCommand>().Where(x => x.ExecuteTime < asOf.UtcDateTime.Ticks).ToListAsync(cancellationToken);
            try
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    // All due commands run concurrently, and each row is deleted only after its
                    // action succeeds, so a command whose action throws stays stored for a later
                    // pass.
                    await Task.WhenAll(raw.Select(async (PersistedScheduledCommand command) => {
                        await action(command.ToScheduledCommand());
                        // CopyNew gives each concurrent delete its own client, so the parallel
                        // deletes do not share db.
                        await db.CopyNew().Deleteable<PersistedScheduledCommand>().Where(it => it.PersistenceId == command.PersistenceId).ExecuteCommandAsync(cancellationToken);
                    }));
                }
            }
            catch (Exception e)
            {
                // The exception, which with WhenAll is the first failure, is written to the
                // console, and throw rethrows it with its original stack trace.
                Console.WriteLine(e);
                throw;
            }
        }
        /// <summary>
        /// Tells the engine to hand scheduled work to ScheduleCommand and ProcessCommands.
        /// </summary>
        public bool SupportsScheduledCommands => true;

        public async Task PersistErrors(IEnumerable<ExecutionError> errors, CancellationToken cancellationToken = default)
        {
            // Reuses the sequence when it is already a List and otherwise enumerates it once.
            var executionErrors = errors as List<ExecutionError> ?? errors.ToList();
            var persistedExecutionErrors = executionErrors.Select(item => item.ToPersistable()).ToList();
            await db.Insertable(persistedExecutionErrors).ExecuteCommandAsync(cancellationToken);
        }
        public void EnsureStoreExists()
        {
            // Only prints a message; no tables are created or checked.
            Console.WriteLine("EnsureStoreExists NotImplemented");
        }
    }


}
