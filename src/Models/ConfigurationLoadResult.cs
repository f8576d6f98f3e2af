/*
 * A load's status, the configuration to use, and an optional diagnostic and preserved path.
 */
namespace FreeAppLock.App.Models;

public sealed record ConfigurationLoadResult(
    ConfigurationLoadStatus Status,
    AppConfiguration Configuration,
    string? Diagnostic = null,
    string? PreservedPath = null);
