/*
 * Finds the validator named by the Validator attribute on the object's runtime type and creates an
 * instance of it. Three checks come first, and each one throws a plain Exception: the attribute
 * must be present, the named type must implement the generic validator interface, and it must be
 * assignable to K.
 */
using System;
using FENRENOR.Infrastructure.Extensions;
using FENRENOR.Infrastructure.Attributes;
using System.Reflection;

namespace FENRENOR.Infrastructure.Validation.Factory
{
    public class ValidatorFactory:IValidatorFactory
    {
        public IEntityValidator<T> GetValidator<K, T>(T validatableObject)
            where K : IEntityValidator<T>
            where T : IValidatable
        {
            Type validatableObjectType = validatableObject.GetType();

            var validatorAttribute = validatableObjectType.GetCustomAttribute<ValidatorAttribute>();

            if (validatorAttribute==null)
            {
                throw new Exception($"No validator specified for type {validatableObjectType.Name}");
            }

            Type validatorType = validatorAttribute.Validator;

            if (!validatorType.IsTypeDerivedFromGenericInterface(typeof(IEntityValidator<>)))
            {
                throw new Exception($"Validator {validatorType.Name} does not implement IEntityValidator");
            }

            // K must be the validator's type, a class it derives from or an interface it implements.
            if (!typeof(K).IsAssignableFrom(validatorType))
            {
                throw new Exception($"Validator {validatorType.Name} does not implement {typeof(K)}");
            }

            // Activator needs a public parameterless constructor on the validator type, and a new
            // validator is built on every call.
            return (IEntityValidator<T>)Activator.CreateInstance(validatorType);
        }
    }
}
