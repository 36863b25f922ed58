-- Tables of the hosting database, with the columns HostingDatabaseRepository reads and writes.
CREATE TABLE [Workflows] (
    [Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    [Name] NVARCHAR(MAX) NULL,
    [Content] VARBINARY(MAX) NULL,
    [ContentWorkflowId] UNIQUEIDENTIFIER NULL,
    [ScheduleBehavior] INT NOT NULL,
    [CronExpression] NVARCHAR(MAX) NULL,
    [Status] INT NOT NULL,
    [Error] NVARCHAR(MAX) NULL,
    [Orchestrator] UNIQUEIDENTIFIER NULL,
    [Executor] UNIQUEIDENTIFIER NULL,
    [Tags] NVARCHAR(MAX) NULL,
    [LastHealthCheck] DATETIMEOFFSET NULL,
    [ExecutionStartedOn] DATETIMEOFFSET NULL,
    [ExecutionCompletedOn] DATETIMEOFFSET NULL,
    [CurrentTask] NVARCHAR(MAX) NULL,
    [LastTask] NVARCHAR(MAX) NULL,
    [MaxRetries] INT NOT NULL,
    [RetryCount] INT NOT NULL,
    [LastTriggeredAt] DATETIMEOFFSET NULL,
    [LastTriggeredIterationEndedAt] DATETIMEOFFSET NULL,
    [LastTriggerName] NVARCHAR(MAX) NULL,
    [CreatedOn] DATETIMEOFFSET NOT NULL,
    [ModifiedOn] DATETIMEOFFSET NULL,
    [CreatedById] UNIQUEIDENTIFIER NOT NULL,
    [ModifiedById] UNIQUEIDENTIFIER NULL
);

CREATE UNIQUE INDEX [IX_Workflows_ContentWorkflowId] ON [Workflows] ([ContentWorkflowId]) WHERE [ContentWorkflowId] IS NOT NULL;

CREATE TABLE [Nodes] (
    [Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    [Name] NVARCHAR(256) NOT NULL,
    [ComponentType] INT NOT NULL,
    [SchedulerRole] INT NULL,
    [HostName] NVARCHAR(256) NULL,
    [PerformanceScore] INT NULL,
    [Tags] NVARCHAR(MAX) NULL,
    [LastHealthCheck] DATETIMEOFFSET NOT NULL
);
