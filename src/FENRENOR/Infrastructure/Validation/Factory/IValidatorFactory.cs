/*
 * Returns a validator of type K for the IValidatable model T.
 */
namespace FENRENOR.Infrastructure.Validation.Factory;

public interface IValidatorFactory
{
    IEntityValidator<T> GetValidator<K, T>(T validatableObject)
        where K : IEntityValidator<T>
        where T : IValidatable;
}
