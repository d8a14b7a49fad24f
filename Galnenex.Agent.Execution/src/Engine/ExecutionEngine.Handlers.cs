/*
 * Runs try/catch/finally blocks and the task-level onerror handler that runs after a failed run.
 * RunTryAsync adds the finally clause around RunTryCatchAsync, which runs the body and then the
 * catch clause when the body throws a DslRuntimeException. ErrorRecord builds the record that both
 * catch and onerror put into variables and into context.CaughtError. While a handler body runs,
 * CaughtError holds that record; CurrentCommand and CaughtError are set again once the handler is
 * done. RunErrorHandlerAsync returns an outcome that ThenComplete decides: a failed run, a
 * completed run, or a cancelled run.
 */
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Variables;

namespace Galnenex.Agent.Execution.Engine;

public sealed partial class ExecutionEngine
{
    /// <summary>Runs a <c>try</c> block: its <c>catch</c> clause handles failures of the block, its <c>finally</c> clause runs whatever happens.</summary>
    private async Task<FlowSignal> RunTryAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        // Only the first finally clause counts; without one, the try is just its body and catch.
        var finallyClause = command.Branches?.FirstOrDefault(clause => clause.Type == "finally");
        if (finallyClause is null) return await RunTryCatchAsync(command, context, cancellationToken);

        FlowSignal signal;
        try
        {
            signal = await RunTryCatchAsync(command, context, cancellationToken);
        }
        catch (DslRuntimeException exception)
        {
            context.Log(ExecutionLogLevel.Debug, "Running finally before the error at line " + (exception.Line?.ToString() ?? "?") + " goes on");
            // If finally ends with break or continue, that signal is returned and the error is
            // dropped; otherwise the same error is rethrown once finally has run.
            var secondary = await RunFinallyAsync(finallyClause, command, context, cancellationToken);
            if (secondary != FlowSignal.Next) return secondary;
            throw;
        }
        catch (StopTaskException)
        {
            // The finally signal is ignored here, so stoptask always goes on up.
            await RunFinallyAsync(finallyClause, command, context, cancellationToken);
            throw;
        }
        var cleanup = await RunFinallyAsync(finallyClause, command, context, cancellationToken);
        // A finally signal other than Next wins: a body ending in Next and a finally ending in
        // Break gives Break.
        return cleanup != FlowSignal.Next ? cleanup : signal;
    }

    private async Task<FlowSignal> RunFinallyAsync(CommandNode clause, CommandNode owner, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        // Errors and logs inside the finally body are credited to the clause; the owner comes back
        // only if the body does not throw.
        context.CurrentCommand = clause;
        var signal = await ExecuteBlockAsync(clause.Body ?? [], context, cancellationToken);
        context.CurrentCommand = owner;
        return signal;
    }

    /// <summary>Runs a <c>try</c> block's own body, then its <c>catch</c> clause when that body fails; <c>finally</c> is left to <see cref="RunTryAsync"/>.</summary>
    private async Task<FlowSignal> RunTryCatchAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        var handler = command.Branches?.FirstOrDefault(clause => clause.Type == "catch");
        if (handler is null) return await ExecuteBlockAsync(command.Body ?? [], context, cancellationToken);

        DslRuntimeException exception;
        // Raised only while the body runs, so code inside knows a handler encloses it; the finally
        // lowers it on every exit.
        context.CatchDepth++;
        try { return await ExecuteBlockAsync(command.Body ?? [], context, cancellationToken); }
        catch (DslRuntimeException caught) { exception = caught; }
        finally { context.CatchDepth--; }

        var errorType = handler.Param("errortype");
        // A blank --errortype catches every error. A value that matches the exception's type,
        // compared without case, catches that error; for example, business catches a Business
        // error.
        if (errorType is not null && !string.IsNullOrWhiteSpace(errorType) && !errorType.Trim().Equals(exception.Type.ToString(), StringComparison.OrdinalIgnoreCase))
        {
            // An unknown value is only found on a mismatch, and then it fails at the handler's
            // line in place of the caught error.
            if (!Enum.TryParse<ErrorType>(errorType.Trim(), ignoreCase: true, out _))
                throw new DslRuntimeException($"Unknown --errortype '{errorType.Trim()}'. Use business or system") { Line = handler.Line, CommandType = handler.Type };
            context.Log(ExecutionLogLevel.Debug, $"The catch at line {handler.Line?.ToString() ?? "?"} handles {errorType.Trim().ToLowerInvariant()} errors only; the {exception.Type.ToString().ToLowerInvariant()} error at line {exception.Line?.ToString() ?? "?"} goes on");
            // A valid but different type passes the caught exception on so an outer handler can
            // take it.
            throw exception;
        }

        // The text is redacted before it reaches any variable or log.
        var message = context.Secrets.Redact(exception.Message);
        var error = ErrorRecord(exception, message);
        if (handler.Param("error") is { } errorVariable) context.SetVariable(errorVariable, error);
        else if (context.ImplicitErrorVariable) context.SetVariable("error", error);
        if (handler.Param("errormessage") is { } messageVariable) context.SetVariable(messageVariable, message);
        // This is the decimal line from the record, or null when the error had no line.
        if (handler.Param("errorline") is { } lineVariable) context.SetVariable(lineVariable, error["CommandLine"]);
        context.CurrentCommand = handler;
        context.Log(ExecutionLogLevel.Warning, $"Error at line {exception.Line?.ToString() ?? "?"} handled by catch: {message}");

        // A throw with no --message of its own inside the handler hands the caught error on.
        var outer = context.CaughtError;
        // The outer value is put back in finally, so nested catches each pass on their own error.
        context.CaughtError = error;
        try { return await ExecuteBlockAsync(handler.Body ?? [], context, cancellationToken); }
        finally { context.CaughtError = outer; }
    }

    /// <summary>The single-level record a <c>catch</c> variable holds: the error text in <c>Message</c>, the rest beside it.</summary>
    internal static Dictionary<string, object?> ErrorRecord(DslRuntimeException exception, string message)
    {
        var record = ValueConverter.NewRecord();
        record["Message"] = message;
        record["Type"] = exception.Type.ToString();
        record["CommandLine"] = exception.Line is { } line ? (decimal)line : null;
        record["CommandType"] = exception.CommandType;
        record["Timestamp"] = DateTime.Now;
        return record;
    }

    /// <summary>The task-level error handler: the first enabled top-level <c>onerror</c> command.</summary>
    private static CommandNode? FindErrorHandler(IReadOnlyList<CommandNode> commands) =>
        commands.FirstOrDefault(command => !command.Disabled && string.Equals(command.Type, "onerror", StringComparison.OrdinalIgnoreCase));

    /// <summary>How a failed run's error handler ended. <c>Cancelled</c> stands for a cancellation that landed while the
    /// handler was still running.</summary>
    private enum ErrorHandlerOutcome { Failed, Completed, Cancelled }

    private async Task<ErrorHandlerOutcome> RunErrorHandlerAsync(CommandNode handler, DslRuntimeException exception, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        // When the run is already cancelled, the handler is skipped and the run fails with the
        // original error.
        if (cancellationToken.IsCancellationRequested) return ErrorHandlerOutcome.Failed;
        // --then complete: once the handler has run, the run ends as completed.
        var thenComplete = ThenComplete(handler, context);
        var error = ErrorRecord(exception, context.Secrets.Redact(exception.Message));
        var variable = handler.Param("error")?.Trim();
        // Unlike catch, the handler always binds a variable; a blank --error falls back to error.
        context.SetVariable(string.IsNullOrEmpty(variable) ? "error" : variable, error);
        context.CurrentCommand = handler;
        context.Log(ExecutionLogLevel.Info, $"Running the task error handler (line {handler.Line?.ToString() ?? "?"}) for the error at line {exception.Line?.ToString() ?? "?"}");
        var outer = context.CaughtError;
        context.CaughtError = error;
        try
        {
            // InBlockAsync raises the block depth for the handler's body as for any flow block.
            await InBlockAsync(context, () => ExecuteBlockAsync(handler.Body ?? [], context, cancellationToken));
        }
        catch (DslRuntimeException handlerError)
        {
            context.Log(ExecutionLogLevel.Error, $"The task error handler failed at line {handlerError.Line?.ToString() ?? "?"} ({handlerError.CommandType}): {context.Secrets.Redact(handlerError.Message)}. The run fails with the original error");
            // A failing handler never replaces the original error; the caller reports the first
            // failure.
            return ExecutionEngine.ErrorHandlerOutcome.Failed;
        }
        catch (StopTaskException)
        {
            // stoptask counts as the handler finishing, so --then still decides the outcome.
            context.Log(ExecutionLogLevel.Info, "The task error handler was ended by stoptask");
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            context.Log(ExecutionLogLevel.Warning, "Execution cancelled in the task error handler");
            return ExecutionEngine.ErrorHandlerOutcome.Cancelled;
        }
        finally
        {
            context.CaughtError = outer;
            context.CurrentCommand = handler;
        }
        // A handler that finished without --then complete still leaves the run failed.
        if (!thenComplete) return ExecutionEngine.ErrorHandlerOutcome.Failed;
        context.Log(ExecutionLogLevel.Warning, $"The error at line {exception.Line?.ToString() ?? "?"} was handled by the task error handler: the run ends as completed (--then:complete)");
        return ExecutionEngine.ErrorHandlerOutcome.Completed;
    }

    private static bool ThenComplete(CommandNode handler, TaskExecutionContext context)
    {
        var then = handler.Param("then")?.Trim();
        // Empty or fail means fail. An unknown value only logs a warning and also fails the run;
        // it does not throw.
        if (string.IsNullOrEmpty(then) || then.Equals("fail", StringComparison.OrdinalIgnoreCase)) return false;
        if (then.Equals("complete", StringComparison.OrdinalIgnoreCase)) return true;
        context.Log(ExecutionLogLevel.Warning, $"Unknown onerror --then '{then}' (use fail or complete): the run fails");
        return false;
    }
}
