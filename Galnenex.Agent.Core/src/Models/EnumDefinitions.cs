/*
 * Declares the enums for execution outcome, log level and error type.
 */
namespace Galnenex.Agent.Core.Models;

public enum ExecutionStatus
{
    Completed,
    Failed,
    Cancelled,
}
public enum ExecutionLogLevel
{
    Debug,
    Info,
    Warning,
    Error,
}
public enum ErrorType
{
    System,
    Business,
}
