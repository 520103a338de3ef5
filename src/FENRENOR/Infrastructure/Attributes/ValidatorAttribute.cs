/*
 * Attribute that records a validator type for the member it decorates, storing the type as given
 * without checking it.
 */
using FENRENOR.Infrastructure.Validation;

namespace FENRENOR.Infrastructure.Attributes
{
    public class ValidatorAttribute : System.Attribute
    {
        public ValidatorAttribute(Type validator)
        {
            Validator = validator;
        }

        public Type Validator { get; }
    }
}
