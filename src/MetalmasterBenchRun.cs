/*
 * Checks that the MM100 controller is authorized and idle, then drives a finite job program over a
 * USB transport block by block. After each block it reads status to confirm the block, and at the
 * end it returns the controller to idle with its red output low. The public entry points refuse to
 * run while any listed stock process is open, then open a session and delegate to overloads that
 * take an IMetalmasterBenchTransport. Non-red-light programs track a completed-mark counter and
 * free cache that every block must match, while red-light programs skip those checks. On
 * cancellation or a controller fault, the run attempts a stop sequence before reporting.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace BribeTor;

/// <summary>Observed MM100 state for bench-only confirmation.</summary>
internal sealed record MetalmasterBenchState(
    string Firmware,
    bool Authorized,
    MetalmasterControllerStatus Status,
    MetalmasterOutputState Outputs)
{
    /// <summary>
    /// Idle requires the queue to be ready and the engine to be stopped.
    /// </summary>
    public bool Idle => Status.QueueReady && !Status.EngineStarted;
    /// <summary>
    /// All four conditions must hold before Run will arm the controller.
    /// </summary>
    public bool TestAvailable => Authorized && Idle && Status.InputsHealthy && !Outputs.Output0High;
}

/// <summary>Runs finite bench programs through the controller's USB transport.</summary>
internal static class MetalmasterBenchRun
{
    /// <summary>
    /// In red-light programs each geometry block is resent repeatedly until at least this long has
    /// passed.
    /// </summary>
    private static readonly TimeSpan FrameTime = TimeSpan.FromSeconds(5);

    /// <summary>Reads the exact MM100's current supervisor state and authorization.</summary>
    internal static MetalmasterBenchState ReadController()
    {
        // The process check runs before the USB session is opened.
        RequireStockAppClosed();
        using MetalmasterUsbDiagnostics.MetalmasterUsbSession session =
            MetalmasterUsbDiagnostics.OpenSession(CancellationToken.None);
        // The session is disposed as soon as this snapshot is read.
        return ReadController(session);
    }

    /// <summary>Arms a validated finite run, sends its blocks, and returns the controller to idle; returns false when cancelled.</summary>
    internal static bool Run(MetalmasterJobProgram program, CancellationToken cancellationToken)
    {
        RequireStockAppClosed();
        using MetalmasterUsbDiagnostics.MetalmasterUsbSession session =
            MetalmasterUsbDiagnostics.OpenSession(cancellationToken);
        return Run(program, session, cancellationToken);
    }

    internal static bool Run(
        MetalmasterJobProgram program,
        IMetalmasterBenchTransport session,
        CancellationToken cancellationToken)
    {
        // The state is read before any control command is sent. The cache check below indexes
        // Blocks[0], so a non-red-light program is expected to contain at least one block.
        MetalmasterBenchState idle = ReadController(session);
        if (!idle.TestAvailable)
            throw new InvalidOperationException("The exact MM100 must report an authorized, idle controller with its pilot output low and both inputs in the stock idle state.");
        if (!program.IsRedLight &&
            idle.Status.FreeCacheBytes < program.Blocks[0].Bytes.Length)
            throw new IOException("The idle MM100 reported insufficient cache for the first USB block.");
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            // Clearing the queue and resetting the engine before starting it gives a fresh armed
            // state, which RequireReady then confirms.
            Control(MetalmasterControlOperation.ClearQueue);
            Control(MetalmasterControlOperation.ResetEngine);
            Control(MetalmasterControlOperation.StartEngine);
            MetalmasterControllerStatus armed = RequireReady();
            // This baseline counter is what the first non-red-light block must match.
            ushort mark = armed.CompletedMarkCount;
            foreach (MetalmasterJobBlock block in program.Blocks)
            {
                cancellationToken.ThrowIfCancellationRequested();
                switch (block.Kind)
                {
                    case MetalmasterJobBlockKind.Geometry:
                        if (program.IsRedLight)
                        {
                            // Each Send here skips the mark and cache checks, but it still waits
                            // for the block's expected duration and for a ready queue.
                            Stopwatch frameTimer = Stopwatch.StartNew();
                            do
                                Send(block, null, null, null, null);
                            while (frameTimer.Elapsed < FrameTime);
                        }
                        else
                        {
                            // For example, with mark 4, a block that completes a mark expects the
                            // counter to reach 5 with 4 as the prior value; otherwise it expects
                            // the counter to stay at 4.
                            ushort completedMark = block.CompletesMark ? (ushort)(mark + 1) : mark;
                            Send(block, completedMark, (byte)block.LastOpcode, null, mark);
                            mark = completedMark;
                        }
                        break;
                    case MetalmasterJobBlockKind.Center:
                        if (program.IsRedLight)
                        {
                            // A red-light center block stops and restarts the engine before it is
                            // sent.
                            StopSafely();
                            Control(MetalmasterControlOperation.StartEngine);
                            Send(block, null, null, null, null);
                        }
                        else
                        {
                            Send(block, mark, null, null, null);
                        }
                        break;
                    case MetalmasterJobBlockKind.MarkGateOff:
                        // The controller must report 128 as its last command; live-mark programs
                        // wait at least 75 ms instead of the block's expected duration.
                        Send(
                            block,
                            mark,
                            (byte)128,
                            program.IsLiveMark ? TimeSpan.FromMilliseconds(75) : null,
                            null);
                        break;
                    default:
                        // Non-red-light blocks wait at least 6 ms and expect the block's last
                        // opcode, while red-light blocks are sent with no confirmation polling.
                        if (!program.IsRedLight)
                        {
                            Send(block, mark, (byte)block.LastOpcode, TimeSpan.FromMilliseconds(6), null);
                            break;
                        }
                        session.SendJobBlock(block, CancellationToken.None);
                        break;
                }
            }

            // After the last block the engine is reset and the idle state with output 0 low is
            // verified.
            Control(MetalmasterControlOperation.ResetEngine);
            RequireOutputsStopped();
            return true;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested && session.CanContinue)
        {
            // This path handles only a cancellation the caller requested while the session is
            // still usable. OperationCanceledException is not a controller error, so any other
            // cancellation propagates unchanged.
            StopSafely();
            return false;
        }
        catch (Exception error) when (IsControllerError(error))
        {
            // When the session is usable, the stop is attempted and the original error is
            // rethrown; a failure while stopping is wrapped instead. A lost session is reported as
            // an IOException.
            if (session.CanContinue)
            {
                try { StopSafely(); }
                catch (Exception stopError) when (IsControllerError(stopError))
                {
                    throw new IOException("MM100 USB stop state could not be checked. Use the machine’s physical stop.", stopError);
                }
                throw;
            }
            throw new IOException("MM100 USB feedback was lost during the job. Use the machine’s physical stop.", error);
        }

        // Cancellation is checked before each command, but the command itself is sent without a
        // token so it is not interrupted midway.
        void Control(MetalmasterControlOperation operation)
        {
            cancellationToken.ThrowIfCancellationRequested();
            session.SendControl(operation, CancellationToken.None);
        }

        MetalmasterControllerStatus RequireReady()
        {
            MetalmasterControllerStatus status = session.ReadState(CancellationToken.None);
            if (!status.EngineStarted || !status.QueueReady || !status.InputsHealthy)
                throw new InvalidOperationException("The MM100 did not report an armed, ready controller with healthy inputs.");
            return status;
        }

        void Send(
            MetalmasterJobBlock block,
            ushort? completedMark,
            byte? lastCommand,
            TimeSpan? settle,
            ushort? priorMark)
        {
            if (!program.IsRedLight)
            {
                MetalmasterControllerStatus current = RequireReady();
                // The pre-send counter must equal priorMark when it is given, otherwise
                // completedMark. A geometry block with prior 4 expects 4, and a center block
                // expects the current mark.
                if (current.CompletedMarkCount != (priorMark ?? completedMark))
                    throw new IOException("The MM100 mark counter changed before the next block.");
                if (current.FreeCacheBytes < block.Bytes.Length)
                    throw new IOException("The MM100 reported insufficient cache for the next USB block.");
            }
            cancellationToken.ThrowIfCancellationRequested();
            session.SendJobBlock(block, CancellationToken.None);
            Stopwatch elapsed = Stopwatch.StartNew();
            // Polling allows 3 seconds beyond the minimum, so a 6 ms settle times out after 3.006
            // s.
            TimeSpan minimum = settle ?? block.ExpectedDuration;
            TimeSpan limit = minimum + TimeSpan.FromSeconds(3);
            while (elapsed.Elapsed < limit)
            {
                cancellationToken.ThrowIfCancellationRequested();
                MetalmasterControllerStatus status = session.ReadState(CancellationToken.None);
                if (!status.EngineStarted || !status.InputsHealthy)
                    throw new IOException("The MM100 engine or an input changed during the job.");
                // While the block runs, the counter may stay at priorMark or reach completedMark;
                // any other value fails.
                if (completedMark != null && status.CompletedMarkCount != completedMark)
                {
                    if (status.CompletedMarkCount != priorMark)
                        throw new IOException("The MM100 mark counter changed unexpectedly during the job.");
                }
                // Confirmation needs the minimum time elapsed, a ready queue, the expected counter
                // and the expected last command.
                if (elapsed.Elapsed >= minimum && status.QueueReady &&
                    (completedMark == null || status.CompletedMarkCount == completedMark) &&
                    (lastCommand == null || status.LastCommand == lastCommand))
                {
                    return;
                }
                // Polls every 10 ms, and a cancellation wakes the wait early.
                cancellationToken.WaitHandle.WaitOne(10);
            }
            throw new TimeoutException($"The MM100 did not confirm the {block.Kind} block.");
        }

        void StopSafely()
        {
            // Sends reset, clear, reset and red output low, then verifies the result, all without
            // tokens so that a cancelled run can still stop.
            session.SendControl(MetalmasterControlOperation.ResetEngine, CancellationToken.None);
            session.SendControl(MetalmasterControlOperation.ClearQueue, CancellationToken.None);
            session.SendControl(MetalmasterControlOperation.ResetEngine, CancellationToken.None);
            session.SendControl(MetalmasterControlOperation.RedOutputLow, CancellationToken.None);
            RequireOutputsStopped();
        }

        void RequireOutputsStopped()
        {
            // Idle here requires a ready queue, a stopped engine and output 0 low.
            MetalmasterControllerStatus status = session.ReadState(CancellationToken.None);
            if (!status.QueueReady || status.EngineStarted ||
                session.ReadOutputState(CancellationToken.None).Output0High)
                throw new IOException("The MM100 did not confirm idle state with the red-light output low.");
        }
    }

    /// <summary>Identifies faults raised by the controller or its USB transport.</summary>
    internal static bool IsControllerError(Exception error) => error is IOException
        or InvalidDataException or TimeoutException or InvalidOperationException
        or UnauthorizedAccessException or Win32Exception;

    /// <summary>
    /// Reads authorization, state and outputs in that order, each without cancellation.
    /// </summary>
    private static MetalmasterBenchState ReadController(IMetalmasterBenchTransport controllerSession) => new(
        controllerSession.FirmwareVersion,
        controllerSession.ReadAuthorization(CancellationToken.None),
        controllerSession.ReadState(CancellationToken.None),
        controllerSession.ReadOutputState(CancellationToken.None));

    /// <summary>
    /// Any running process with one of these names blocks the direct USB path.
    /// </summary>
    private static void RequireStockAppClosed()
    {
        foreach (string name in new[] { "BslAppSimple", "SeaCAD", "SeaAPP" })
        {
            Process[] processes = Process.GetProcessesByName(name);
            // Each Process handle is disposed before the count is tested, so none is left open on
            // either branch.
            foreach (Process process in processes)
                process.Dispose();
            if (processes.Length > 0)
                throw new InvalidOperationException("Close the stock MM100 app before using direct USB in MarkStudio.");
        }
    }
}
