using System;
using System.Collections.Generic;
using System.Threading;
using Jalvivex.Workflows.Contracts;

namespace Jalvivex.Workflows;

/// <summary>
///     Represents a thread-safe class that holds workflow-related data.
/// </summary>
public class WorkflowDataContext : IWorkflowDataContext
{
    /// <summary>
    ///     The identifier of the session.
    /// </summary>
    private Guid _sessionIdentifier;

    /// <summary>
    ///     The dictionary that holds the data.
    /// </summary>
    private readonly Dictionary<string, object> _data = new();

    /// <summary>
    ///     The semaphore used to synchronize access to the data context.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1, 1);

    /// <inheritdoc />
    public Guid Id { get; } = Guid.NewGuid();

    /// <summary>
    ///     Initializes a new instance of the <see cref="WorkflowDataContext" /> class with the specified workflow.
    /// </summary>
    /// <param name="workflow">The workflow.</param>
    public WorkflowDataContext(IWorkflow workflow)
    {
        Workflow = workflow ?? throw new ArgumentNullException(nameof(workflow));
        // The workflow id is stored under a fixed key so it travels with the data and survives
        // MergeFrom and Clone.
        this["__wid"] = workflow.Id;
    }

    /// <inheritdoc />
    public object this[string key]
    {
        get => Get(key);
        set => Set(value, key);
    }

    /// <inheritdoc />
    public object this[Type type]
    {
        get => Get(type);
        set => Set(value, CreateKey(type, null));
    }

    public Guid SessionIdentifier
    {
        get => _sessionIdentifier;
        set
        {
            _sessionIdentifier = value;
            // The session id is mirrored into the store under a fixed key, so readers of GetAll
            // see it; the field and the entry are written separately, not atomically.
            this["__sid"] = value;
        }
    }

    /// <inheritdoc />
    public IWorkflow Workflow { get; }

    /// <inheritdoc />
    public void Set(object value, string customKey = null)
    {
        if (value == null)
            throw new ArgumentNullException(nameof(value));
        // An explicit key wins; otherwise the key is the runtime type's full name, so a derived
        // instance is stored under its own type, not the declared base type.
        var key = customKey ?? CreateKey(value.GetType(),customKey);
        Access(data => data[key] = value);
    }

    /// <inheritdoc />
    public T Get<T>(string customKey = null)
    {
        return (T)Get(CreateKey(typeof(T),customKey));
    }

    /// <inheritdoc />
    public object Get(Type type, string customKey = null)
    {
        return Get(CreateKey( type,customKey));
    }

    /// <inheritdoc />
    public object Get(string customKey)
    {
        if (customKey == null)
            throw new ArgumentNullException(nameof(customKey));

        // The lookup returns a found flag rather than the value, so a stored null is told apart
        // from a missing key; null values can arrive through MergeFrom or Inject.
        var result = Access(data => data.TryGetValue(customKey,
            out var value)
            ? (Found: true, Value: value)
            : (Found: false, Value: null));

        if (!result.Found)
            throw new KeyNotFoundException($"No value is stored in the data context under the key '{customKey}'.");

        return result.Value;
    }

    /// <inheritdoc />
    public T GetOrCreate<T>(string tag = "", string customKey = null)
    {
        var key = CreateKey(typeof(T),customKey);
        // Lookup, creation and insertion happen under one lock, so two concurrent callers never
        // create two instances for the same key.
        return Access(data =>
        {
            if (data.TryGetValue(key,
                    out var val))
                return (T)val;

            // T needs a public parameterless constructor; otherwise this throws inside the lock,
            // and the finally block still releases it.
            val = Activator.CreateInstance<T>();
            data[key] = val;
            return (T)val;
        });
    }

    /// <inheritdoc />
    public T TryGet<T>(string customKey = null)
    {
        // A missing key, a stored null or a value of another type all yield default(T) instead of
        // throwing.
        return TryGet( typeof(T),customKey) is T result ? result : default;
    }

    /// <inheritdoc />
    public object TryGet(Type type, string customKey = null)
    {
        return this.TryGet( CreateKey(type,customKey));
    }

    /// <inheritdoc />
    public object TryGet(string customKey)
    {
        if (customKey == null)
            return null;

        return Access(data => data.TryGetValue(customKey,
            out var val)
            ? val
            : null);
    }

    /// <inheritdoc />
    public bool Has<T>(string customKey = null)
    {
        return Has(CreateKey(typeof(T),customKey));
    }

    /// <inheritdoc />
    public bool Has(string customKey)
    {
        if (customKey == null)
            return false;

        return Access(data => data.ContainsKey(customKey));
    }

    /// <inheritdoc />
    public IDictionary<string, object> GetAll()
    {
        return Access(data => new Dictionary<string, object>(data));
    }

    /// <inheritdoc />
    public void Clear()
    {
        Access(data => data.Clear());
    }

    /// <inheritdoc />
    public void MergeFrom(IWorkflowDataContext context)
    {
        if (context == null)
            throw new ArgumentNullException(nameof(context));

        // The source is snapshotted before this context's lock is taken; taking both locks at once
        // could deadlock when two contexts merge into each other, and merging a context into
        // itself would block on its own non-reentrant semaphore.
        var entries = context.GetAll();

        Access(data =>
        {
            // Entries from the source overwrite existing entries with the same key, including the
            // fixed workflow and session keys.
            foreach (var entry in entries)
                data[entry.Key] = entry.Value;
        });
    }

    /// <inheritdoc />
    public IWorkflowDataContext Clone()
    {
        // The clone copies the source's entries, but the stored objects themselves are shared, not
        // deep-copied.
        var clone = new WorkflowDataContext(Workflow){ SessionIdentifier = SessionIdentifier};
        clone.MergeFrom(this);
        return clone;
    }

    /// <summary>
    ///     Creates a new instance of <see cref="WorkflowDataContext" /> associated with the specified workflow.
    ///     No session identifier is assigned.
    /// </summary>
    /// <param name="workflow">The workflow to associate with the new data context.</param>
    /// <returns>A new, empty <see cref="IWorkflowDataContext" />.</returns>
    public static IWorkflowDataContext CreateNew(IWorkflow workflow)
    {
        return new WorkflowDataContext(workflow);
    }

    /// <summary>
    ///     Creates a new instance of <see cref="WorkflowDataContext" /> associated with the specified workflow
    ///     and optionally a session identifier.
    /// </summary>
    /// <param name="workflow">The workflow to associate with the new data context.</param>
    /// <param name="sessionId">
    ///     The session identifier to use. If <see cref="Guid.Empty" /> is passed, a new identifier
    ///     will be generated.
    /// </param>
    /// <returns>A new, empty <see cref="IWorkflowDataContext" />.</returns>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="workflow" /> is <c>null</c>.</exception>
    public static IWorkflowDataContext Create(IWorkflow workflow, Guid sessionId = default)
    {
        if (workflow == null)
            throw new ArgumentNullException(nameof(workflow));

        // Passing Guid.Empty (the default) gets a fresh session id, so a context made here always
        // has a non-empty session id.
        return new WorkflowDataContext(workflow)
            { SessionIdentifier = sessionId == Guid.Empty ? Guid.NewGuid() : sessionId };
    }

    /// <summary>
    ///     Replaces the entire data store of this context with the supplied entries.
    /// </summary>
    /// <param name="data">The entries to store. Must not be <c>null</c>.</param>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="data" /> is <c>null</c>.</exception>
    internal void Inject(IDictionary<string, object> data)
    {
        if (data == null)
            throw new ArgumentNullException(nameof(data));

        Access(store =>
        {
            // Clearing also removes the workflow and session id entries unless the supplied data
            // contains them.
            store.Clear();
            foreach (var entry in data)
                store[entry.Key] = entry.Value;
        });
    }

    /// <summary>
    ///     Grants exclusive access to the dictionary that holds the data.
    /// </summary>
    /// <param name="func">The function to call with the data dictionary.</param>
    /// <typeparam name="T">The return type of the function.</typeparam>
    /// <returns>The result of the function.</returns>
    private T Access<T>(Func<Dictionary<string, object>, T> func)
    {
        // The semaphore allows one holder at a time and is not reentrant: a delegate passed to
        // Access must never call back into a member that also calls Access, or the thread blocks
        // forever.
        _semaphore.Wait();

        try
        {
            return func.Invoke(_data);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    ///     Grants exclusive access to the dictionary that holds the data.
    /// </summary>
    /// <param name="action">The action to call with the data dictionary.</param>
    private void Access(Action<Dictionary<string, object>> action)
    {
        _semaphore.Wait();

        try
        {
            action.Invoke(_data);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    ///     Creates a key from the specified type and custom key.
    /// </summary>
    /// <param name="type">The type.</param>
    /// <param name="customKey">The custom key.</param>
    /// <returns>The key.</returns>
    /// <exception cref="ArgumentNullException">Thrown when the type is <c>null</c>.</exception>
    private static string CreateKey(Type type, string customKey)
    {
        // A custom key takes priority, so a null type is accepted when a key is given.
        if (customKey != null)
            return customKey;

        if (type == null)
            throw new ArgumentNullException(nameof(type));

        return type.FullName;
    }
}
