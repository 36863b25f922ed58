/*
 * Fixed Guid identifiers for each kind of event that workflows, tasks and triggers report, for use
 * as WorkflowTaskEventArgs.EventId. Anything that matches events compares against these values, so
 * changing a Guid breaks that match. They are static fields, not constants, so they cannot serve
 * as switch case labels and have to be compared with == or Equals.
 */
using System;

namespace Jalvivex.Workflows.Contracts.Constants
{
    public class WorkflowTaskEventIds
    {
        /// <summary>
        /// Whole-workflow execution lifecycle: start, stop, error, cancellation and elapsed time.
        /// </summary>
        public static Guid ExecutionStarted = new Guid("{A32018A2-B781-4675-A563-163BF08DD311}");
        public static Guid ExecutionStopped = new Guid("{5143BE71-0B94-4064-911A-624A07DB24BE}");
        public static Guid ExecutionErrorOccured = new Guid("{9D44E722-57EC-49B7-9FF0-204C7DE54CED}");
        public static Guid ExecutionCancelled = new Guid("{EFA37F17-83D3-4B4C-8E92-AF3262EB9895}");
        public static Guid ExecutionTimeElapsed = new Guid("{041AC747-262E-4DA7-9D5C-825F9C7957F3}");
        public static Guid DebuggerBreakpointHit = new Guid("{04D3FCE2-CDDD-4E91-B5CC-A686BE0BB55D}");
        /// <summary>
        /// Per-task lifecycle; starting and stopping each have their own error identifier.
        /// </summary>
        public static Guid TaskStartErrorOccured = new Guid("{292138AD-D551-4374-836B-74905AB4E7F0}");
        public static Guid TaskStarted = new Guid("{A4B960FD-B5B8-4C3A-820B-B42C7FAB8A95}");
        public static Guid TaskStopErrorOccured = new Guid("{820A48D9-85E5-4BA8-9179-021CAA47CE46}");
        public static Guid TaskStopped = new Guid("{1271F6AA-C4BD-46E0-AA95-B2AEE3932024}");
        public static Guid TaskMarkedAsCancelled = new Guid("{F9A2EB31-0B57-431D-BBD9-104121E34CBE}");
        /// <summary>
        /// Changes to the parent and child links between tasks.
        /// </summary>
        public static Guid TaskChildAdded = new Guid("{A52F4B6B-E05E-4195-93CD-F8E03EF4A93C}");
        public static Guid TaskChildRemoved = new Guid("{90E3133D-1747-48D3-A856-E032B4A91BB1}");
        public static Guid TaskParentAdded = new Guid("{3A750B24-1A85-42B4-ADE4-A5362506A0E6}");
        public static Guid TaskParentRemoved = new Guid("{8FFA9E9D-8D2D-411F-9464-1B9EF0DC0295}");
        /// <summary>
        /// Trigger lifecycle: enabling, firing, the execution it starts, completion, errors and
        /// disabling.
        /// </summary>
        public static Guid TriggerEnabled = new Guid("{E74E45D4-52B2-49DF-AFFF-9512B2ED6616}");
        public static Guid TriggerFired = new Guid("{31446C54-F065-425D-A0D1-469FEA3595C5}");
        public static Guid TriggerCompleted = new Guid("{2A906484-803A-4DB8-ADD6-B69324B4D332}");
        public static Guid TriggerErrorOccured = new Guid("{FCA3D167-93EE-42D4-AFC4-06FF2B06BE01}");
        public static Guid TriggerDisabled = new Guid("{DCDB791C-F9B2-4C50-B2E1-24B27F936E7E}");
        public static Guid TriggerExecutionStarted = new Guid("{34A1A242-9DCF-4A1F-A7E9-6EBF8525B6FC}");
        public static Guid TriggerExecutionCompleted = new Guid("{7438671E-491C-4066-95EA-350728B6B463}");
        /// <summary>
        /// Setup and teardown phases, each with its own start and stop identifiers.
        /// </summary>
        public static Guid SetupStarted = new Guid("{69859FC1-9A60-4285-971F-4A5F98D08941}");
        public static Guid SetupStopped = new Guid("{D8FD78C2-8CDF-476C-9A79-FAE2CD6A6573}");
        public static Guid TeardownStarted = new Guid("{F06D0358-97F3-4EBF-B2CC-5665FBDC38F2}");
        public static Guid TeardownStopped = new Guid("{E4068B7E-901D-48D7-A467-E0E9D78E7C6B}");
        public static Guid StartTaskStarted = new Guid("{D32655CD-7BF0-430B-8FCC-2FEE2B4A8E51}");
        public static Guid StartTaskDisposed = new Guid("{FA9BCD96-C5D2-4E0E-8777-F3B0D097B413}");
        public static Guid StartTaskStopped = new Guid("{1ED7DEE2-194D-4654-AAEF-705E726106E2}");
    }
}
