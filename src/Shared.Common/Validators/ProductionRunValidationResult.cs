/*
 * Outcome of validating a run; Reason explains a failure.
 */
namespace Shared.Common.Validators;

public record ProductionRunValidationResult(bool IsValid, string? Reason = null);
