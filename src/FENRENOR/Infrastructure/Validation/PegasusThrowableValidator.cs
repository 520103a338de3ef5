/*
 * Runs FluentValidation rules and throws a ValidationException holding one ErrorModel per failed
 * property when any rule fails, and returns the result only when validation passes. The model
 * needs no error dictionary of its own. The workflow state is stored in a field before the run so
 * rules can read it through WorkflowState.
 */
#pragma warning disable CS8629

using System.Collections.Generic;
using FluentValidation;
using FluentValidation.Results;
using PegasusLoggingService.Infrastructure.Application;
using PegasusLoggingService.Infrastructure.Exceptions;
using System.Threading;
using System.Threading.Tasks;

namespace FENRENOR.Infrastructure.Validation
{
    public abstract class PegasusThrowableValidator<T> : AbstractValidator<T>, IEntityValidator<T> where T : IValidatable
    {
        private string _workflowState;

        public string WorkflowState => _workflowState;

        public async Task<ValidationResult> ValidateEntityAsync(T instance, string? workflowState = null, CancellationToken cancellation = default)
        {
            _workflowState = workflowState;

            var validated = await base.ValidateAsync(new ValidationContext<T>(instance), cancellation);
            if (!validated.IsValid)
            {
                // Errors are keyed by property name, so for a property with two failures only the
                // first one is kept.
                Dictionary<string, ErrorModel> validationErrors = new Dictionary<string, ErrorModel>();
                foreach (var error in validated.Errors)
                {
                    if (!validationErrors.ContainsKey(error.PropertyName))
                    {
                        // Codes are parsed as integers, so a rule with a non-numeric code makes
                        // int.Parse throw a FormatException instead of the validation exception.
                        validationErrors.Add(error.PropertyName, new ErrorModel()
                        {
                            Code = int.Parse(error.ErrorCode),
                            Message = error.ErrorMessage
                        });
                    }
                }

                throw new PegasusLoggingService.Infrastructure.Exceptions.ValidationException(validationErrors);
            }

            return validated;
        }
    }
}
