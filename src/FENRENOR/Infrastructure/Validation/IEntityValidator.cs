/*
 * Validates an instance into a FluentValidation result, optionally for a given workflow state;
 * cancellable.
 */
using FluentValidation.Results;

namespace FENRENOR.Infrastructure.Validation;

public interface IEntityValidator<T>
{
    string WorkflowState { get; }
    Task<ValidationResult> ValidateEntityAsync(T instance, string? workflowState = null, CancellationToken cancellation = default);
}
