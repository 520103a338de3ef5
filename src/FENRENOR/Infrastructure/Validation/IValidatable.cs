namespace FENRENOR.Infrastructure.Validation;

/// <summary>
/// Marks a model that a validator named by its ValidatorAttribute can validate.
/// </summary>
public interface IValidatable
{
}
