/*
 * Base for FluentValidation validators whose models keep their own error dictionary: a failed run
 * copies its errors into the model instead of throwing. The workflow state is stored in a field
 * before the run so rules can read it, which means concurrent runs on one instance share that
 * field.
 */
#pragma warning disable CS8629

using FluentValidation;
using FluentValidation.Results;
using FENRENOR.Infrastructure.Application;
using System.Threading;
using System.Threading.Tasks;

namespace FENRENOR.Infrastructure.Validation
{
    public abstract class PegasusEntityValidator<T> : AbstractValidator<T>, IEntityValidator<T> where T : ValidatedModelBase, IValidatable
    {
        private string _workflowState;

        public string WorkflowState=>_workflowState;

        public async Task<ValidationResult> ValidateEntityAsync(T instance, string? workflowState = null, CancellationToken cancellation = default)
        {
            _workflowState = workflowState;

            var validated = await base.ValidateAsync(new ValidationContext<T>(instance), cancellation);
            if (!validated.IsValid)
            {
                foreach (var error in validated.Errors)
                {
                    // Only the first error per property is kept, and entries already on the model
                    // are not replaced. int.Parse expects each rule's error code to be numeric.
                    if (!instance.Errors.ContainsKey(error.PropertyName))
                    {
                        instance.Errors.Add(error.PropertyName, new ErrorModel()
                        {
                            Code = int.Parse(error.ErrorCode),
                            Message = error.ErrorMessage
                        });
                    }
                }
            }

            return validated;
        }
    }
}
