/*
 * Gives the publisher a small, direct view of the hosting database's Workflows and Nodes tables.
 * It lists workflows and nodes, reads one workflow's status or content, changes status, content or
 * execution options, and inserts or replaces whole rows. Each public method opens its own
 * connection through Open, runs one parameterised command and disposes everything before
 * returning. Nothing is shared between calls except the connection string. Only Upsert uses a
 * transaction, so that its existence check and its write happen together.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using Jalvivex.Workflows.Hosting.Contracts.Data;
using Jalvivex.Workflows.Hosting.Contracts.Enums;

namespace Jalvivex.Workflows.Hosting.Publisher;

/// <summary>
/// Our own access to the hosting database — deliberately small. We read and
/// write only the columns the publisher itself works with, and never run the
/// hosting layer's migrations.
/// </summary>
sealed class HostingDatabaseRepository
{
    /// <summary>
    /// The only state the class holds. Each method builds a new connection from it, so no call
    /// depends on another having run first.
    /// </summary>
    private readonly string _connectionString;

    public HostingDatabaseRepository(string connectionString)
    {
        // Only a null value is rejected here. Whether the string can actually reach a server only
        // shows on the first call to Open.
        _connectionString = connectionString
            ?? throw new ArgumentNullException(nameof(connectionString));
    }

    // ------------------------------------------------------------------ //
    // Reads
    // ------------------------------------------------------------------ //

    public (string Server, string Database, int Workflows, int Schedulers) Test()
    {
        using SqlConnection connection = Open();

        using SqlCommand command = connection.CreateCommand();
        // Returns one row with two counts. The second counts scheduler nodes whose last health
        // check was within the window bound to @Since, so it is a count of live schedulers, not of
        // every registered one.
        command.CommandText = """
            SELECT (SELECT COUNT(*) FROM [Workflows]),
                   (SELECT COUNT(*) FROM [Nodes] WHERE [ComponentType] = @Scheduler AND [LastHealthCheck] >= @Since)
            """;
        command.Parameters.Add("@Scheduler", System.Data.SqlDbType.Int).Value = (int)ComponentType.Scheduler;
        // The window is 30 seconds back from the local clock, with its offset. A scheduler last
        // seen 31 seconds ago is not counted.
        command.Parameters.Add("@Since", System.Data.SqlDbType.DateTimeOffset).Value = DateTimeOffset.Now.AddSeconds(-30);

        using SqlDataReader reader = command.ExecuteReader();
        reader.Read();
        // DataSource and Database come from the open connection, not from the query, so they show
        // where the connection string actually led.
        return (connection.DataSource, connection.Database, reader.GetInt32(0), reader.GetInt32(1));
    }

    public IReadOnlyList<(Guid Id, string? Name, WorkflowStatus Status)> GetWorkflows()
    {
        using SqlConnection connection = Open();

        using SqlCommand command = connection.CreateCommand();
        // Rows come sorted by name. A NULL name sorts first in SQL Server.
        command.CommandText = "SELECT [Id], [Name], [Status] FROM [Workflows] ORDER BY [Name]";

        List<(Guid, string?, WorkflowStatus)> rows = [];
        using SqlDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Status is stored as an int and cast straight to the enum. An int with no matching
            // member still becomes an enum value rather than failing.
            rows.Add((reader.GetGuid(0), reader.IsDBNull(1) ? null : reader.GetString(1), (WorkflowStatus)reader.GetInt32(2)));
        }

        return rows;
    }

    public IReadOnlyList<WorkflowEntity> GetWorkflowDetails()
    {
        // Every column of a hosting WorkflowEntity. The content blob is the
        // exception — it can be megabytes, so it travels through GetContent
        // instead.
        using SqlConnection connection = Open();

        using SqlCommand command = connection.CreateCommand();
        // The ordinals read below follow this column order exactly. Adding or moving a column here
        // means renumbering every reader call in the loop.
        command.CommandText = """
            SELECT [Id], [Name], [ScheduleBehavior], [CronExpression], [Status], [Error],
                   [Orchestrator], [Executor], [Tags], [LastHealthCheck], [ExecutionStartedOn],
                   [ExecutionCompletedOn], [CurrentTask], [LastTask], [MaxRetries], [RetryCount],
                   [ModifiedOn], [CreatedOn], [ContentWorkflowId]
            FROM [Workflows] ORDER BY [Name]
            """;

        List<WorkflowEntity> rows = [];
        using SqlDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Nullable columns go through GetString, GetDate or an IsDBNull check. MaxRetries,
            // RetryCount, ScheduleBehavior and Status are read directly, so a NULL in any of them
            // throws.
            rows.Add(new WorkflowEntity
            {
                Id = reader.GetGuid(0),
                Name = GetString(reader, 1),
                ScheduleBehavior = (ScheduleBehavior)reader.GetInt32(2),
                CronExpression = GetString(reader, 3),
                Status = (WorkflowStatus)reader.GetInt32(4),
                Error = GetString(reader, 5),
                Orchestrator = reader.IsDBNull(6) ? null : reader.GetGuid(6),
                Executor = reader.IsDBNull(7) ? null : reader.GetGuid(7),
                Tags = GetString(reader, 8),
                LastHealthCheck = GetDate(reader, 9),
                ExecutionStartedOn = GetDate(reader, 10),
                ExecutionCompletedOn = GetDate(reader, 11),
                CurrentTask = GetString(reader, 12),
                LastTask = GetString(reader, 13),
                MaxRetries = reader.GetInt32(14),
                RetryCount = reader.GetInt32(15),
                ModifiedOn = GetDate(reader, 16),
                CreatedOn = GetDate(reader, 17) ?? default,
                ContentWorkflowId = reader.IsDBNull(18) ? null : reader.GetGuid(18),
            });
        }

        return rows;
    }

    public IReadOnlyList<(Guid Id, string Name, ComponentType ComponentType, SchedulerRole? Role, string? HostName, int Score, string? Tags, DateTimeOffset LastHealthCheck)> GetNodes()
    {
        using SqlConnection connection = Open();

        using SqlCommand command = connection.CreateCommand();
        // Ordered by component type and then name, so nodes of the same kind appear together.
        command.CommandText = """
            SELECT [Id], [Name], [ComponentType], [SchedulerRole], [HostName], [PerformanceScore], [Tags], [LastHealthCheck]
            FROM [Nodes] ORDER BY [ComponentType], [Name]
            """;

        List<(Guid, string, ComponentType, SchedulerRole?, string?, int, string?, DateTimeOffset)> rows = [];
        using SqlDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            rows.Add((
                reader.GetGuid(0),
                GetString(reader, 1)!,
                (ComponentType)reader.GetInt32(2),
                reader.IsDBNull(3) ? null : (SchedulerRole)reader.GetInt32(3),
                GetString(reader, 4),
                reader.IsDBNull(5) ? 0 : reader.GetInt32(5),
                GetString(reader, 6),
                reader.GetDateTimeOffset(7)));
        }

        return rows;
    }

    // ------------------------------------------------------------------ //
    // Control operations
    // ------------------------------------------------------------------ //

    /// <summary>
    /// Sets the status. Setting it back to New is a retry: it clears
    /// whatever an earlier attempt left behind — the error and who was
    /// working it — and puts it back in the queue.
    /// </summary>
    public void SetStatus(Guid id, WorkflowStatus status)
    {
        using SqlConnection connection = Open();

        using SqlCommand command = connection.CreateCommand();
        // Only a move back to New also clears the error, the claiming nodes and the current
        // task, and stamps LastHealthCheck. Any other status changes just Status and ModifiedOn.
        // LastTask and RetryCount stay as they are in both cases.
        command.CommandText = status == WorkflowStatus.New
            ? """
                UPDATE [Workflows] SET [Status] = @Status, [Error] = NULL, [Orchestrator] = NULL, [Executor] = NULL,
                       [CurrentTask] = NULL, [LastHealthCheck] = @Now, [ModifiedOn] = @Now
                WHERE [Id] = @Id
                """
            : "UPDATE [Workflows] SET [Status] = @Status, [ModifiedOn] = @Now WHERE [Id] = @Id";
        // The same three parameters serve both statements. The short UPDATE uses @Now too, for
        // ModifiedOn.
        command.Parameters.Add("@Id", System.Data.SqlDbType.UniqueIdentifier).Value = id;
        command.Parameters.Add("@Status", System.Data.SqlDbType.Int).Value = (int)status;
        command.Parameters.Add("@Now", System.Data.SqlDbType.DateTimeOffset).Value = DateTimeOffset.Now;
        // The affected-row count is not checked. An id with no matching row changes nothing and
        // raises no error, unlike UpdateContent and UpdateExecutionOptions.
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Updates an already-published workflow in place when you make changes to
    /// it, instead of deleting the row and publishing again.
    /// </summary>
    /// <remarks>
    /// The execution state is reset: the error, the claiming nodes, the task
    /// markers and the retry counter are cleared, so the workflow goes back
    /// into the queue with the new definition.
    /// </remarks>
    public void UpdateContent(Guid id, byte[] content, Guid? contentWorkflowId, string? name, string? tags, WorkflowStatus status, Guid userId)
    {
        using SqlConnection connection = Open();

        using SqlCommand command = connection.CreateCommand();
        // Name and Tags use COALESCE, so passing null keeps the stored value and these two columns
        // cannot be cleared here. ScheduleBehavior, CronExpression, MaxRetries, CreatedOn and the
        // trigger columns stay as they were. Status is set to whatever the caller passes, not
        // forced to New.
        command.CommandText = """
            UPDATE [Workflows] SET
                [Content] = @Content,
                [ContentWorkflowId] = @ContentWorkflowId,
                [Name] = COALESCE(@Name, [Name]),
                [Tags] = COALESCE(@Tags, [Tags]),
                [Status] = @Status, [Error] = NULL,
                [Orchestrator] = NULL, [Executor] = NULL, [LastHealthCheck] = @Now,
                [ExecutionStartedOn] = NULL, [ExecutionCompletedOn] = NULL,
                [CurrentTask] = NULL, [LastTask] = NULL, [RetryCount] = 0,
                [ModifiedOn] = @Now, [ModifiedById] = @UserId
            WHERE [Id] = @Id
            """;
        command.Parameters.Add("@Id", System.Data.SqlDbType.UniqueIdentifier).Value = id;
        // The size -1 declares VARBINARY(MAX), so content of any length is sent without
        // truncation. A null array is written as SQL NULL.
        command.Parameters.Add("@Content", System.Data.SqlDbType.VarBinary, -1).Value = content ?? (object)DBNull.Value;
        command.Parameters.Add("@ContentWorkflowId", System.Data.SqlDbType.UniqueIdentifier).Value = (object?)contentWorkflowId ?? DBNull.Value;
        // Null goes to the server as DBNull, which the COALESCE above turns into "keep the
        // existing name".
        command.Parameters.Add("@Name", System.Data.SqlDbType.NVarChar).Value = (object?)name ?? DBNull.Value;
        command.Parameters.Add("@Tags", System.Data.SqlDbType.NVarChar).Value = (object?)tags ?? DBNull.Value;
        command.Parameters.Add("@Status", System.Data.SqlDbType.Int).Value = (int)status;
        command.Parameters.Add("@Now", System.Data.SqlDbType.DateTimeOffset).Value = DateTimeOffset.Now;
        command.Parameters.Add("@UserId", System.Data.SqlDbType.UniqueIdentifier).Value = userId;

        // Zero affected rows means no workflow has that id. The method throws instead of returning
        // silently, and nothing was written.
        if (command.ExecuteNonQuery() == 0)
        {
            throw new InvalidOperationException($"Workflow '{id}' does not exist in the hosting database. Publish it first.");
        }
    }

    /// <summary>
    /// Changes the schedule, the retry limit and the tags without re-uploading
    /// the package and without touching the workflow's status; only the retry
    /// counter goes back to zero.
    /// </summary>
    public void UpdateExecutionOptions(Guid id, ScheduleBehavior scheduleBehavior, string? cronExpression, int maxRetries, string? tags, Guid userId)
    {
        using SqlConnection connection = Open();

        using SqlCommand command = connection.CreateCommand();
        // Unlike UpdateContent, Tags is assigned directly. Passing null here clears the stored
        // tags instead of keeping them. CronExpression likewise becomes NULL when null is passed.
        command.CommandText = """
            UPDATE [Workflows] SET
                [ScheduleBehavior] = @ScheduleBehavior,
                [CronExpression] = @CronExpression,
                [MaxRetries] = @MaxRetries, [RetryCount] = 0,
                [Tags] = @Tags,
                [ModifiedOn] = @Now, [ModifiedById] = @UserId
            WHERE [Id] = @Id
            """;
        command.Parameters.Add("@Id", System.Data.SqlDbType.UniqueIdentifier).Value = id;
        command.Parameters.Add("@ScheduleBehavior", System.Data.SqlDbType.Int).Value = (int)scheduleBehavior;
        command.Parameters.Add("@CronExpression", System.Data.SqlDbType.NVarChar).Value = (object?)cronExpression ?? DBNull.Value;
        command.Parameters.Add("@MaxRetries", System.Data.SqlDbType.Int).Value = maxRetries;
        command.Parameters.Add("@Tags", System.Data.SqlDbType.NVarChar).Value = (object?)tags ?? DBNull.Value;
        command.Parameters.Add("@Now", System.Data.SqlDbType.DateTimeOffset).Value = DateTimeOffset.Now;
        command.Parameters.Add("@UserId", System.Data.SqlDbType.UniqueIdentifier).Value = userId;

        // Same existence rule as UpdateContent: zero affected rows throws, with no write made.
        if (command.ExecuteNonQuery() == 0)
        {
            throw new InvalidOperationException($"Workflow '{id}' does not exist in the hosting database.");
        }
    }

    // ------------------------------------------------------------------ //
    // Helpers
    // ------------------------------------------------------------------ //

    private static string? GetString(SqlDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);

    /// <summary>
    /// Same pattern as GetString: a NULL column becomes null instead of making GetDateTimeOffset
    /// throw.
    /// </summary>
    private static DateTimeOffset? GetDate(SqlDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? null : reader.GetDateTimeOffset(ordinal);

    /// <summary>
    /// The status of the workflow with that id. Null when no row with that
    /// id exists.
    /// </summary>
    public WorkflowStatus? GetStatus(Guid id)
    {
        using SqlConnection connection = Open();

        using SqlCommand command = connection.CreateCommand();
        command.CommandText = "SELECT [Status] FROM [Workflows] WHERE [Id] = @Id";
        command.Parameters.Add("@Id", System.Data.SqlDbType.UniqueIdentifier).Value = id;

        // ExecuteScalar gives null when no row matches.
        object? scalar = command.ExecuteScalar();
        // The pattern match turns both a missing row and a NULL status into null, since neither is
        // a boxed int.
        return scalar is int code ? (WorkflowStatus)code : null;
    }

    /// <summary>
    /// The workflows that share <paramref name="contentWorkflowId"/> — the
    /// same definition — other than the row whose id is that id itself.
    /// </summary>
    public IReadOnlyList<(Guid Id, string? Name, WorkflowStatus Status)> FindByContentWorkflowId(Guid contentWorkflowId)
    {
        using SqlConnection connection = Open();

        using SqlCommand command = connection.CreateCommand();
        // The Id <> condition leaves out the row whose own id equals the definition id. Only the
        // other rows built from that definition are returned.
        command.CommandText = """
            SELECT [Id], [Name], [Status] FROM [Workflows] WHERE [ContentWorkflowId] = @ContentWorkflowId AND [Id] <> @ContentWorkflowId
            """;
        command.Parameters.Add("@ContentWorkflowId", System.Data.SqlDbType.UniqueIdentifier).Value = contentWorkflowId;

        List<(Guid, string?, WorkflowStatus)> rows = [];
        using SqlDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Name goes through GetString because it may be NULL, while Status must be present on
            // every row.
            rows.Add((reader.GetGuid(0), GetString(reader, 1), (WorkflowStatus)reader.GetInt32(2)));
        }

        return rows;
    }

    /// <summary>
    /// Reads the content blob on its own, because GetWorkflowDetails leaves it out for size.
    /// </summary>
    public byte[]? GetContent(Guid id)
    {
        using SqlConnection connection = Open();

        using SqlCommand command = connection.CreateCommand();
        command.CommandText = "SELECT [Content] FROM [Workflows] WHERE [Id] = @Id";
        command.Parameters.Add("@Id", System.Data.SqlDbType.UniqueIdentifier).Value = id;

        // The as cast returns null both when no row exists and when Content is NULL, so callers
        // cannot tell the two apart.
        return command.ExecuteScalar() as byte[];
    }

    public void Delete(Guid id)
    {
        using SqlConnection connection = Open();

        using SqlCommand command = connection.CreateCommand();
        // An unknown id deletes nothing and raises no error, because the row count is ignored.
        command.CommandText = "DELETE FROM [Workflows] WHERE [Id] = @Id";
        command.Parameters.Add("@Id", System.Data.SqlDbType.UniqueIdentifier).Value = id;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Inserts a new row, or rewrites an existing one when overwrite is true. Returns true when an
    /// existing row was replaced and false when a new one was inserted.
    /// </summary>
    public bool Upsert(WorkflowEntity workflow, bool overwrite)
    {
        using SqlConnection connection = Open();
        using SqlTransaction transaction = connection.BeginTransaction();

        bool exists;
        using (SqlCommand check = connection.CreateCommand())
        {
            check.Transaction = transaction;
            check.CommandText = "SELECT COUNT(*) FROM [Workflows] WHERE [Id] = @Id";
            check.Parameters.Add("@Id", System.Data.SqlDbType.UniqueIdentifier).Value = workflow.Id;
            // COUNT(*) comes back as an int from SQL Server, so the direct cast is valid.
            exists = (int)check.ExecuteScalar()! > 0;
        }

        if (exists && !overwrite)
        {
            // Thrown before any write. The uncommitted transaction is rolled back on disposal and
            // the existing row stays as it was.
            throw new InvalidOperationException($"A workflow with id '{workflow.Id}' already exists in the hosting database. Enable 'Replace existing' to overwrite it.");
        }

        using SqlCommand command = connection.CreateCommand();
        // Every command on a connection with an open transaction must be enlisted in that
        // transaction. Leaving this out makes ExecuteNonQuery throw.
        command.Transaction = transaction;
        // The UPDATE goes further than UpdateContent. It replaces name, content, schedule, retry
        // limit and tags outright, and also clears the trigger columns. CreatedOn and CreatedById
        // stay as they are, while ModifiedById gets the entity's CreatedById.
        command.CommandText = exists
            ? """
                UPDATE [Workflows] SET
                    [Name] = @Name, [Content] = @Content, [ContentWorkflowId] = @ContentWorkflowId,
                    [ScheduleBehavior] = @ScheduleBehavior,
                    [CronExpression] = @CronExpression, [Status] = @Status, [Error] = NULL,
                    [Orchestrator] = NULL, [Executor] = NULL, [Tags] = @Tags, [LastHealthCheck] = @Now,
                    [ExecutionStartedOn] = NULL, [ExecutionCompletedOn] = NULL,
                    [CurrentTask] = NULL, [LastTask] = NULL, [MaxRetries] = @MaxRetries, [RetryCount] = 0,
                    [LastTriggeredAt] = NULL, [LastTriggeredIterationEndedAt] = NULL, [LastTriggerName] = NULL,
                    [ModifiedOn] = @Now, [ModifiedById] = @UserId
                WHERE [Id] = @Id
                """
            : """
                INSERT INTO [Workflows] (
                    [Id], [Name], [Content], [ContentWorkflowId], [ScheduleBehavior], [CronExpression], [Status], [Error],
                    [Orchestrator], [Executor], [Tags], [LastHealthCheck], [ExecutionStartedOn], [ExecutionCompletedOn],
                    [CurrentTask], [LastTask],
                    [MaxRetries], [RetryCount], [LastTriggeredAt], [LastTriggeredIterationEndedAt], [LastTriggerName],
                    [CreatedOn], [ModifiedOn], [CreatedById], [ModifiedById])
                VALUES (
                    @Id, @Name, @Content, @ContentWorkflowId, @ScheduleBehavior, @CronExpression, @Status, NULL,
                    NULL, NULL, @Tags, @Now, NULL, NULL,
                    NULL, NULL,
                    @MaxRetries, 0, NULL, NULL, NULL,
                    @Now, NULL, @UserId, NULL)
                """;

        // Taken once, so CreatedOn, LastHealthCheck and ModifiedOn all carry the identical
        // timestamp from this one call.
        DateTimeOffset now = DateTimeOffset.Now;
        command.Parameters.Add("@Id", System.Data.SqlDbType.UniqueIdentifier).Value = workflow.Id;
        command.Parameters.Add("@Name", System.Data.SqlDbType.NVarChar).Value = (object?)workflow.Name ?? DBNull.Value;
        command.Parameters.Add("@Content", System.Data.SqlDbType.VarBinary, -1).Value = (object?)workflow.Content ?? DBNull.Value;
        command.Parameters.Add("@ContentWorkflowId", System.Data.SqlDbType.UniqueIdentifier).Value = (object?)workflow.ContentWorkflowId ?? DBNull.Value;
        command.Parameters.Add("@ScheduleBehavior", System.Data.SqlDbType.Int).Value = (int)workflow.ScheduleBehavior;
        command.Parameters.Add("@CronExpression", System.Data.SqlDbType.NVarChar).Value = (object?)workflow.CronExpression ?? DBNull.Value;
        command.Parameters.Add("@Status", System.Data.SqlDbType.Int).Value = (int)workflow.Status;
        command.Parameters.Add("@Tags", System.Data.SqlDbType.NVarChar).Value = (object?)workflow.Tags ?? DBNull.Value;
        command.Parameters.Add("@MaxRetries", System.Data.SqlDbType.Int).Value = workflow.MaxRetries;
        command.Parameters.Add("@Now", System.Data.SqlDbType.DateTimeOffset).Value = now;
        // Both statements bind this parameter from CreatedById. On insert it fills CreatedById,
        // and on replace it fills ModifiedById.
        command.Parameters.Add("@UserId", System.Data.SqlDbType.UniqueIdentifier).Value = workflow.CreatedById;
        command.ExecuteNonQuery();

        // Commit is reached only after the write has succeeded, so a failed INSERT or UPDATE
        // leaves the table unchanged.
        transaction.Commit();
        return exists;
    }

    /// <summary>
    /// Returns an already opened connection that the caller owns and must dispose. Every method
    /// above does so with a using declaration.
    /// </summary>
    private SqlConnection Open()
    {
        SqlConnection connection = new(_connectionString);
        connection.Open();
        return connection;
    }
}
