/*
 * Serves as a generic data access layer over an Entity Framework Core context, and runs each data
 * operation under one single-slot semaphore so the shared context is used by one call at a time.
 * Reads turn a specification into an untracked query through ApplySpecification. Writes copy or
 * map entities, save them, push (type, kind, id) records onto UpdatedDataInfos, clear the change
 * tracker, release the lock, and only then call AfterUpdate. One explicit transaction can be open
 * in _transaction; while it is, AfterUpdate keeps the records so they pile up until commit, and
 * rollback drops them. Join queries are chained by recursing through reflection, because each
 * nested join has its own generic types.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage;
using Privivio.Data.EntityFramework.Querying;
using Privivio.Data.Exceptions;
using Privivio.Data.Models;
using Privivio.Data.Querying;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Privivio.Data.EntityFramework;

/// <summary>
/// Base class for DAOs over a context that is both a DbContext and an IDaoContext; the constructor
/// is protected, so only subclasses create instances.
/// </summary>
public class AbstractEntityFrameworkDao<TDbContext> : IDao<TDbContext>
    where TDbContext : DbContext, IDaoContext
{
    /// <summary>
    /// Initial count 1 makes this an async mutex that is not reentrant: a method that already holds
    /// it must not call another method of this DAO, or it waits forever. Each method releases it in
    /// a finally block.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1);
    /// <summary>
    /// Set once by the constructor, read through Context, and disposed by this class in Dispose and
    /// DisposeAsync.
    /// </summary>
    protected TDbContext _dbContext;
    /// <summary>
    /// Not null only between TransactionBegin and TransactionCommit or TransactionRollback; every
    /// transaction method checks it while holding the semaphore.
    /// </summary>
    protected IDbContextTransaction _transaction = null;
    /// <summary>
    /// Each record is the entity type, the kind of change and an id; a set-based DeleteAsync
    /// records null as the id. Entries are pushed only after a successful save or delete, cleared
    /// by AfterUpdate when no transaction is open, and cleared by TransactionRollback.
    /// </summary>
    public ConcurrentStack<(Type, EUpdateType, string)> UpdatedDataInfos = new();

    protected AbstractEntityFrameworkDao(TDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <summary>
    /// Every data method goes through this property, so a null context fails here with an exception
    /// whose message is "Context".
    /// </summary>
    public TDbContext Context => _dbContext ?? throw new NullReferenceException(nameof(Context));

    /// <summary>
    /// Filters with the specification, projects each row with mapper, then compiles method and runs
    /// it on the projected queryable, for example q =&gt; q.Count(). Only the work done inside
    /// Invoke runs under the lock; a lazy queryable returned by method is evaluated after the
    /// release.
    /// </summary>
    public TReturn SelectMethod<T, TSelect, TReturn>(ISpecification<T> spec, Expression<Func<T, TSelect>> mapper,
        Expression<Func<IQueryable<TSelect>, TReturn>> method) where T : class, IEntity, new()
    {
        // This method waits for the lock without async and does not call BeforeRequest, and the
        // expression is compiled on every call.
        _semaphore.Wait();
        try
        {
            return method.Compile().Invoke(ApplySpecification(spec).Select(mapper));
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Adds a fresh T filled by EntityMapper rather than the caller's instance, so the argument is
    /// never tracked. The return value is the argument, not the copy that was saved.
    /// </summary>
    public virtual async Task<T> AddAsync<T>(T entity, CancellationToken cancellationToken = default)
        where T : class, IEntity, new()
    {
        // AfterUpdate runs only when this flag is set, and only after the semaphore is released,
        // so an override of AfterUpdate can call back into this DAO without waiting on its own
        // lock.
        bool updateDone = false;
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            await BeforeRequest(cancellationToken);
            T newOne = new();
            EntityMapper<T>.Map(entity, newOne);
            await Context.Set<T>().AddAsync(newOne, cancellationToken);
            await Context.SaveChangesAsync(cancellationToken);
            // The recorded id is taken from the caller's entity.
            UpdatedDataInfos.Push((typeof(T), EUpdateType.CREATE, entity.Id));
            updateDone = true;
            return entity;
        }
        finally
        {
            // Every write clears the tracker, also when it fails, so each call starts with nothing
            // tracked, and later loads read the database instead of stale instances.
            Context.ChangeTracker.Clear();
            _semaphore.Release();
            if (updateDone) await AfterUpdate(cancellationToken);
        }
    }

    /// <summary>
    /// All copies are staged first and written by one SaveChangesAsync, so no record is pushed if
    /// the save fails. The sequence is enumerated twice, once to stage and once to record, so it
    /// should yield the same items both times.
    /// </summary>
    public virtual async Task AddAsync<T>(IEnumerable<T> entities, CancellationToken cancellationToken = default)
        where T : class, IEntity, new()
    {
        bool updateDone = false;
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            await BeforeRequest(cancellationToken);
            foreach (var entity in entities)
            {
                T newOne = new();
                EntityMapper<T>.Map(entity, newOne);
                await Context.Set<T>().AddAsync(newOne, cancellationToken);
            }

            await Context.SaveChangesAsync(cancellationToken);
            foreach (var entity in entities)
            {
                UpdatedDataInfos.Push((typeof(T), EUpdateType.CREATE, entity.Id));
            }
            updateDone = true;
        }
        finally
        {
            Context.ChangeTracker.Clear();
            _semaphore.Release();
            if (updateDone) await AfterUpdate(cancellationToken);
        }
    }

    /// <summary>
    /// Runs the specification as an untracked query and asks the database whether any row matches.
    /// </summary>
    public virtual async Task<bool> AnyAsync<T>(ISpecification<T> spec, CancellationToken cancellationToken = default)
        where T : class, IEntity, new()
    {
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            await BeforeRequest(cancellationToken);
            return await ApplySpecification(spec).AnyAsync(cancellationToken);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public virtual async Task<int> CountAsync<T>(ISpecification<T> spec, CancellationToken cancellationToken = default)
        where T : class, IEntity, new()
    {
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            await BeforeRequest(cancellationToken);
            return await ApplySpecification(spec).CountAsync(cancellationToken);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// ExecuteDeleteAsync sends one set-based DELETE straight to the database without loading the
    /// rows, so nothing is tracked and no tracker clear is needed. The ids of the removed rows are
    /// never known, so one record with a null id stands for the whole delete.
    /// </summary>
    public virtual async Task DeleteAsync<T>(ISpecification<T> spec, CancellationToken cancellationToken = default)
        where T : class, IEntity, new()
    {
        bool updateDone = false;
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            await BeforeRequest(cancellationToken);
            await ApplySpecification(spec).ExecuteDeleteAsync(cancellationToken);
            UpdatedDataInfos.Push((typeof(T), EUpdateType.DELETE, null));
            updateDone = true;
        }
        finally
        {
            _semaphore.Release();
            if(updateDone) await AfterUpdate(cancellationToken);
        }
    }

    /// <summary>
    /// Wraps the id in a Specification and deletes through the same set-based path. The id is
    /// recorded even when no row matched it.
    /// </summary>
    public async Task DeleteByIdAsync<T>(string id, CancellationToken cancellationToken = default)
        where T : class, IEntity, new()
    {
        bool updateDone = false;
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            await BeforeRequest(cancellationToken);
            Specification<T> criteria = new();
            criteria.Criteria = t => t.Id.Equals(id);

            await ApplySpecification(criteria).ExecuteDeleteAsync(cancellationToken);
            UpdatedDataInfos.Push((typeof(T), EUpdateType.DELETE, id));
            updateDone = true;
        }
        finally
        {
            _semaphore.Release();
            if (updateDone) await AfterUpdate(cancellationToken);
        }
    }

    /// <summary>
    /// The ids collection is captured by the criteria, so Contains is translated into a
    /// database-side membership test. One record is pushed per supplied id, whether or not a row
    /// existed, and a repeated id is pushed twice.
    /// </summary>
    public async Task DeleteByIdAsync<T>(IEnumerable<string> ids, CancellationToken cancellationToken = default)
        where T : class, IEntity, new()
    {
        bool updateDone = false;
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            await BeforeRequest(cancellationToken);
            Specification<T> criteria = new();
            criteria.Criteria = t => ids.Contains(t.Id);

            await ApplySpecification(criteria).ExecuteDeleteAsync(cancellationToken);
            foreach (var id in ids)
            {
                UpdatedDataInfos.Push((typeof(T), EUpdateType.DELETE, id));
            }
            updateDone = true;
        }
        finally
        {
            _semaphore.Release();
            if (updateDone) await AfterUpdate(cancellationToken);
        }
    }

    /// <summary>
    /// Returns null when no row satisfies the specification; the result is not tracked.
    /// </summary>
    public virtual async Task<T?> FirstOrDefaultAsync<T>(ISpecification<T> spec,
        CancellationToken cancellationToken = default) where T : class, IEntity, new()
    {
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            await BeforeRequest(cancellationToken);
            return await ApplySpecification(spec).FirstOrDefaultAsync(cancellationToken);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Returns null when no row has the id. Rows are not tracked, but identity resolution gives
    /// rows with the same key a single shared instance within the result.
    /// </summary>
    public virtual async Task<T> GetByIdAsync<T>(string id, CancellationToken cancellationToken = default)
        where T : class, IEntity, new()
    {
        await _semaphore.WaitAsync(cancellationToken);

        try
        {
            await BeforeRequest(cancellationToken);
            return await Context.Set<T>().AsNoTrackingWithIdentityResolution()
                .FirstOrDefaultAsync(e => e.Id == id, cancellationToken);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Called by ApplySpecification for each query, so every query gets a new evaluator; a subclass
    /// can override this to change how includes are applied.
    /// </summary>
    public virtual IIncludeEvaluator<T> GetIncludeEvaluator<T>() where T : class, IEntity
    {
        return new EntityFrameworkIncludeEvaluator<T>();
    }

    /// <summary>
    /// Loads the whole set for T without any specification, so its cost grows with the table.
    /// </summary>
    public virtual async Task<IReadOnlyList<T>> ListAllAsync<T>(CancellationToken cancellationToken = default)
        where T : class, IEntity, new()
    {
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            await BeforeRequest(cancellationToken);
            return await Context.Set<T>().AsNoTrackingWithIdentityResolution().ToListAsync(cancellationToken);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public virtual async Task<IReadOnlyList<T>> ListAsync<T>(ISpecification<T> spec,
        CancellationToken cancellationToken = default) where T : class, IEntity, new()
    {
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            await BeforeRequest(cancellationToken);
            return await ApplySpecification(spec).ToListAsync(cancellationToken);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Projects every row of T with mapper, with no filtering.
    /// </summary>
    public virtual async Task<IReadOnlyList<TS>> SelectAllAsync<T, TS>(Expression<Func<T, TS>> mapper,
        CancellationToken cancellationToken = default) where T : class, IEntity, new()
    {
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            await BeforeRequest(cancellationToken);
            return await Context.Set<T>().Select(mapper).ToListAsync(cancellationToken);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public virtual async Task<IReadOnlyList<TS>> SelectAsync<T, TS>(ISpecification<T> spec,
        Expression<Func<T, TS>> mapper, CancellationToken cancellationToken = default)
        where T : class, IEntity, new()
    {
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            await BeforeRequest(cancellationToken);
            var query = ApplySpecification(spec);
            return await query.Select(mapper).ToListAsync(cancellationToken);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// The body of an async iterator starts at the first MoveNextAsync, so the semaphore is taken
    /// then and held until the consumer finishes the loop or disposes the enumerator. Calling
    /// another method of this DAO inside the consumer's loop therefore waits forever.
    /// </summary>
    public async IAsyncEnumerable<TSelect> SelectAsAsyncEnumerable<T, TSelect>(ISpecification<T> spec,
        Expression<Func<T, TSelect>> mapper, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        where T : class, IEntity, new()
    {
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            await BeforeRequest(cancellationToken);
            await foreach (var element in ApplySpecification(spec).Select(mapper)
                               .AsAsyncEnumerable().WithCancellation(cancellationToken))
            {
                yield return element;
            }
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Filters by id before projecting; yields default(TS) when no row matches.
    /// </summary>
    public virtual async Task<TS> SelectByIdAsync<T, TS>(string id, Expression<Func<T, TS>> mapper,
        CancellationToken cancellationToken = default) where T : class, IEntity, new()
    {
        await _semaphore.WaitAsync(cancellationToken);

        try
        {
            await BeforeRequest(cancellationToken);
            return await Context.Set<T>().Where(e => e.Id == id).Select(mapper)
                .FirstOrDefaultAsync(cancellationToken);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public virtual async Task<TS?> SelectFirstOrDefaultAsync<T, TS>(ISpecification<T> spec,
        Expression<Func<T, TS>> mapper, CancellationToken cancellationToken = default)
        where T : class, IEntity, new()
    {
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            await BeforeRequest(cancellationToken);
            var query = ApplySpecification(spec);
            return await query.Select(mapper).FirstOrDefaultAsync(cancellationToken);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Follows LINQ Min rules: for a non-nullable TS an empty match throws
    /// InvalidOperationException, while for a nullable TS it yields null.
    /// </summary>
    public async Task<TS?> MinAsync<T, TS>(ISpecification<T> spec, Expression<Func<T, TS>> fieldSelector,
        CancellationToken cancellationToken = default) where T : class, IEntity, new()
    {
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            await BeforeRequest(cancellationToken);
            var query = ApplySpecification(spec);
            return await query.MinAsync(fieldSelector, cancellationToken);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Same empty-input rules as MinAsync, applied to the maximum.
    /// </summary>
    public async Task<TS?> MaxAsync<T, TS>(ISpecification<T> spec, Expression<Func<T, TS>> fieldSelector,
        CancellationToken cancellationToken = default) where T : class, IEntity, new()
    {
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            await BeforeRequest(cancellationToken);
            var query = ApplySpecification(spec);
            return await query.MaxAsync(fieldSelector, cancellationToken);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Filters with the specification, then hands the grouping key and the per-group projection to
    /// SpecificationEvaluator.GetGroupBy, and materializes the result.
    /// </summary>
    public virtual async Task<IReadOnlyList<TS>> SelectGroupBy<T, TKey, TS>(ISpecification<T> spec,
        Expression<Func<T, TKey>> groupBy, Expression<Func<IGrouping<TKey, T>, TS>> mapper,
        CancellationToken cancellationToken = default) where T : class, IEntity, new()
    {
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            await BeforeRequest(cancellationToken);
            return await SpecificationEvaluator<T>.GetGroupBy(ApplySpecification(spec), groupBy, mapper)
                .ToListAsync(cancellationToken);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// The null check runs after the lock is taken, so two concurrent calls cannot both see no
    /// transaction and both open one.
    /// </summary>
    public async Task TransactionBegin(CancellationToken cancellationToken = default)
    {
        await _semaphore.WaitAsync(cancellationToken);
        if (_transaction is not null)
        {
            // The throw is outside the try block, so the lock must be released here before
            // leaving.
            _semaphore.Release();
            throw new NotSupportedException("Transaction already started");
        }

        try
        {
            await BeforeRequest(cancellationToken);
            // SaveChangesAsync calls on this context run inside this transaction until it is
            // committed or rolled back.
            _transaction = await Context.Database.BeginTransactionAsync(cancellationToken);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// After a successful commit _transaction is null before AfterUpdate runs, so the base
    /// AfterUpdate clears every record gathered during the transaction in one go. An override sees
    /// them all together.
    /// </summary>
    public async Task TransactionCommit(CancellationToken cancellationToken = default)
    {
        bool updateDone = false;
        await _semaphore.WaitAsync(cancellationToken);
        if (_transaction is null)
        {
            _semaphore.Release();
            throw new NotSupportedException("There is no transaction started");
        }

        try
        {
            await BeforeRequest(cancellationToken);
            await _transaction.CommitAsync(cancellationToken);
            await _transaction.DisposeAsync();
            _transaction = null;
            updateDone = true;
        }
        finally
        {
            _semaphore.Release();
            if (updateDone) await AfterUpdate(cancellationToken);
        }
    }

    /// <summary>
    /// Creates a named save point inside the open transaction; the same name is later passed to
    /// TransactionRemoveSavePoint or TransactionRollbackToSavePoint.
    /// </summary>
    public async Task TransactionMakeSavePoint(string name, CancellationToken cancellationToken = default)
    {
        await _semaphore.WaitAsync(cancellationToken);
        if (_transaction is null)
        {
            _semaphore.Release();
            throw new NotSupportedException("There is no transaction started");
        }

        try
        {
            await BeforeRequest(cancellationToken);
            await _transaction.CreateSavepointAsync(name, cancellationToken);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Releases a named save point, keeping the changes made since it was created.
    /// </summary>
    public async Task TransactionRemoveSavePoint(string name, CancellationToken cancellationToken = default)
    {
        await _semaphore.WaitAsync(cancellationToken);
        if (_transaction is null)
        {
            _semaphore.Release();
            throw new NotSupportedException("There is no transaction started");
        }

        try
        {
            await BeforeRequest(cancellationToken);
            await _transaction.ReleaseSavepointAsync(name, cancellationToken);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Undoes every change made in the transaction, clears the tracker so no instance holds undone
    /// values, and drops the pending records. AfterUpdate is not called.
    /// </summary>
    public async Task TransactionRollback(CancellationToken cancellationToken = default)
    {
        await _semaphore.WaitAsync(cancellationToken);
        if (_transaction is null)
        {
            _semaphore.Release();
            throw new NotSupportedException("There is no transaction started");
        }

        try
        {
            await BeforeRequest(cancellationToken);
            await _transaction.RollbackAsync(cancellationToken);
            await _transaction.DisposeAsync();
            _dbContext?.ChangeTracker.Clear();
            _transaction = null;
            UpdatedDataInfos.Clear();
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Undoes the changes made after the save point and clears the tracker, but leaves
    /// UpdatedDataInfos as it is, so records pushed after the save point stay in the stack.
    /// </summary>
    public async Task TransactionRollbackToSavePoint(string name, CancellationToken cancellationToken = default)
    {
        await _semaphore.WaitAsync(cancellationToken);
        if (_transaction is null)
        {
            _semaphore.Release();
            throw new NotSupportedException("There is no transaction started");
        }

        try
        {
            await BeforeRequest(cancellationToken);
            await _transaction.RollbackToSavepointAsync(name, cancellationToken);
            _dbContext?.ChangeTracker.Clear();
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Loads the stored row as a tracked entity and throws SpecificationException if it is missing.
    /// It stamps the caller's entity with the update time before mapping it onto the tracked one,
    /// then saves.
    /// </summary>
    public virtual async Task UpdateAsync<T>(T entity, CancellationToken cancellationToken = default)
        where T : class, IEntity, new()
    {
        bool updateDone = false;
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            await BeforeRequest(cancellationToken);
            var toUpdate = await Context.Set<T>().FirstOrDefaultAsync(e => e.Id == entity.Id, cancellationToken);
            if (toUpdate == null) throw new SpecificationException($"Can't found {typeof(T)} with id : {entity.Id}");
            SetUpdateDateOnEntity(entity);
            EntityMapper<T>.Map(entity, toUpdate);
            // Setting the state to Modified marks every property as modified, so every mapped
            // column is written, not only the ones that changed.
            Context.Entry(toUpdate).State = EntityState.Modified;
            await Context.SaveChangesAsync(cancellationToken);
            UpdatedDataInfos.Push((typeof(T), EUpdateType.UPDATE, entity.Id));
            updateDone = true;
        }
        finally
        {
            Context.ChangeTracker.Clear();
            _semaphore.Release();
            if (updateDone) await AfterUpdate(cancellationToken);
        }
    }

    /// <summary>
    /// Runs one lookup query per entity, then one save. If any id is missing the exception is
    /// thrown before saving; the finally block clears the tracker, so none of the staged changes
    /// reach the database. For example, with three entities whose second id is unknown, nothing is
    /// written.
    /// </summary>
    public virtual async Task UpdateAsync<T>(IEnumerable<T> entities, CancellationToken cancellationToken = default)
        where T : class, IEntity, new()
    {
        bool updateDone = false;
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            await BeforeRequest(cancellationToken);
            foreach (var entity in entities)
            {
                var toUpdate = await Context.Set<T>().FirstOrDefaultAsync(e => e.Id == entity.Id, cancellationToken);
                if (toUpdate == null) throw new SpecificationException($"Can't found {typeof(T)} with id : {entity.Id}");
                SetUpdateDateOnEntity(entity);
                EntityMapper<T>.Map(entity, toUpdate);
                Context.Entry(toUpdate).State = EntityState.Modified;
            }

            await Context.SaveChangesAsync(cancellationToken);
            foreach (var entity in entities)
            {
                UpdatedDataInfos.Push((typeof(T), EUpdateType.UPDATE, entity.Id));
            }

            updateDone = true;
        }
        finally
        {
            Context.ChangeTracker.Clear();
            _semaphore.Release();
            if (updateDone) await AfterUpdate(cancellationToken);
        }
    }

    /// <summary>
    /// Loads the matching entities with tracking on, applies updater and the update time to each,
    /// and saves them. The records come from change detection during the save, so each changed
    /// entity is recorded once, under its runtime type and id.
    /// </summary>
    public virtual async Task UpdateAsync<T>(ISpecification<T> spec, Action<T> updater,
        CancellationToken cancellationToken = default) where T : class, IEntity, new()
    {
        bool updateDone = false;
        await _semaphore.WaitAsync(cancellationToken);
        // A set of (type, id) pairs keeps an entity from being recorded twice if change detection
        // reports it more than once.
        var updatedElements = new HashSet<(Type, string)>();
        EventHandler<DetectedEntityChangesEventArgs> updateListener = (sender, args) =>
        {
            IEntity entity = (args.Entry.Entity as IEntity)!;
            updatedElements.Add((entity.GetType(), entity.Id));
        };
        try
        {
            await BeforeRequest(cancellationToken);
            await ApplySpecification(spec, false).ForEachAsync(t =>
            {
                updater(t);
                SetUpdateDateOnEntity(t);
            }, cancellationToken);

            // Subscribed only after ForEachAsync, right before the save, so only the change
            // detection run by SaveChangesAsync feeds the set.
            Context.ChangeTracker.DetectedEntityChanges += updateListener;
            await Context.SaveChangesAsync(cancellationToken);
            foreach (var element in updatedElements)
            {
                UpdatedDataInfos.Push((element.Item1, EUpdateType.UPDATE, element.Item2));
            }

            updateDone = true;
        }
        finally
        {
            // Unsubscribing stops the handler from firing on later saves and from keeping the
            // captured set alive.
            Context.ChangeTracker.DetectedEntityChanges -= updateListener;
            Context.ChangeTracker.Clear();
            _semaphore.Release();
            if (updateDone) await AfterUpdate(cancellationToken);
        }
    }

    /// <summary>
    /// Starts the join chain from the untracked set of T1 and returns an empty list when the chain
    /// produces no query of type TFinal.
    /// </summary>
    public async Task<IReadOnlyList<TFinal>> EvaluateJoinQuery<T1, T2, TKey, TSelect, TFinal>(
        IJoinQuery<T1, T2, TKey, TSelect, TFinal> joinQuery, CancellationToken cancellationToken = default)
        where T1 : class, IEntity, new()
        where T2 : class, IEntity, new()
    {
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            await BeforeRequest(cancellationToken);
            var query = EvaluateJoinAsQueryGeneric(Context.Set<T1>().AsNoTrackingWithIdentityResolution(), joinQuery);
            if (query is null) return new List<TFinal>();
            return await query.ToListAsync(cancellationToken);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Filters both sides, joins them on the two key selectors, projects pairs with Mapper into
    /// TSelect and filters that result. It then passes the result to EvaluateJoinAsQuery with Child
    /// to continue the chain. With no join query the source is only cast to
    /// IQueryable&lt;TFinal&gt;, which yields null when the element types differ.
    /// </summary>
    protected IQueryable<TFinal>? EvaluateJoinAsQueryGeneric<T1, T2, TKey, TSelect, TFinal>(IQueryable<T1> joinSource,
        IJoinQuery<T1, T2, TKey, TSelect, TFinal>? joinQuery) where T2 : class, IEntity, new()
    {
        if (joinQuery is null) return joinSource as IQueryable<TFinal>;
        var q1 = joinSource.Where(joinQuery.Criteria1);
        var q2 = Context.Set<T2>().AsNoTrackingWithIdentityResolution().Where(joinQuery.Criteria2);
        var joinResult = q1.Join(q2, joinQuery.KeySelector1, joinQuery.KeySelector2,
            joinQuery.Mapper).Where(joinQuery.CriteriaResult);
        return EvaluateJoinAsQuery<TSelect, TFinal>(joinResult, joinQuery.Child);
    }

    /// <summary>
    /// Child is the non-generic IJoinQuery, so its five type arguments are known only at run time;
    /// this finds them and invokes EvaluateJoinAsQueryGeneric through reflection, with the joined
    /// query as the new source. Example: A joined with B into S1, whose child joins S1 with C into
    /// S2, recurses with T1 = S1 and T2 = C, and stops when Child is null, casting S2 to TFinal.
    /// </summary>
    protected IQueryable<TFinal>? EvaluateJoinAsQuery<TSelect, TFinal>(IQueryable<TSelect> joinSource,
        IJoinQuery? joinQuery)
    {
        if (joinQuery is null) return joinSource as IQueryable<TFinal>;
        // The lookup is by name on the runtime type and includes non-public instance methods, so
        // the protected method is found from a subclass as well.
        var method = GetType()
            .GetMethod("EvaluateJoinAsQueryGeneric", BindingFlags.NonPublic |
                                                     BindingFlags.FlattenHierarchy | BindingFlags.Instance);
        // Takes the first implemented interface that has exactly five generic arguments and is
        // assignable to IJoinQuery; its arguments become T1, T2, TKey, TSelect and TFinal.
        var types = joinQuery.GetType().GetInterfaces().FirstOrDefault(i =>
                i.GenericTypeArguments.Length == 5 &&
                i.IsAssignableTo(typeof(IJoinQuery)))
            ?.GetGenericArguments();
        if (types is null)
            throw new NotSupportedException(
                $"type {joinQuery.GetType().FullName} is not IJoinQuery<T1,T2,Tkey,TSelect,TFinal>");
        var genericMethod = method?.MakeGenericMethod(types);
        if (genericMethod is null)
            throw new NotSupportedException(
                $"type {joinQuery.GetType().FullName} is not IJoinQuery<T1,T2,Tkey,TSelect,TFinal>");
        // The result is cast with as, so a query of a different element type comes back as null
        // rather than throwing.
        return genericMethod.Invoke(this, new object[] { joinSource, joinQuery }) as IQueryable<TFinal>;
    }

    /// <summary>
    /// Disposes the context, the semaphore and any open transaction through Dispose(true).
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Asynchronous counterpart of Dispose; it disposes the same three objects.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await DisposeAsyncCore();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Hook run inside the lock before each request's query or transaction call; the default does
    /// nothing.
    /// </summary>
    protected virtual Task BeforeRequest(CancellationToken cancellationToken = default)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Hook run after a successful write, outside the lock. The default clears the records only
    /// when no transaction is open, so within a transaction they accumulate until commit. An
    /// override that reads UpdatedDataInfos must do so before calling this base version.
    /// </summary>
    protected virtual Task AfterUpdate(CancellationToken cancellationToken = default)
    {
        if (_transaction is null) UpdatedDataInfos.Clear();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Builds the query from the full set of T through SpecificationEvaluator with the include
    /// evaluator, switches to split queries when the specification asks for them, and by default
    /// turns tracking off. The specification-based UpdateAsync passes false so that its loaded
    /// entities are tracked and saved.
    /// </summary>
    protected virtual IQueryable<T> ApplySpecification<T>(ISpecification<T> spec, bool noTracking = true)
        where T : class, IEntity, new()
    {
        var includeEvaluator = GetIncludeEvaluator<T>();
        var query = SpecificationEvaluator<T>.GetQuery(Context.Set<T>(), spec, includeEvaluator);
        if (spec.AsSplitQuery) query = query.AsSplitQuery();
        if (noTracking) query = query.AsNoTracking();

        return query;
    }

    /// <summary>
    /// Sets the entity's Update field to the current UTC time; a subclass can override this to
    /// change how update times are stamped.
    /// </summary>
    protected virtual void SetUpdateDateOnEntity<T>(T entity) where T : class, IEntity, new()
    {
        entity.Update = DateTime.UtcNow;
    }

    /// <summary>
    /// Only the disposing path does work, because the class has no finalizer that would call it
    /// with false.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            Context?.Dispose();
            _semaphore.Dispose();
            _transaction?.Dispose();
        }
    }

    /// <summary>
    /// Awaits asynchronous disposal of the context and of an open transaction; the semaphore is
    /// disposed synchronously.
    /// </summary>
    protected virtual async ValueTask DisposeAsyncCore()
    {
        await Context.DisposeAsync();
        _semaphore.Dispose();
        if (_transaction is not null) await _transaction.DisposeAsync();
    }
}
