/*
 * Base for models that collect validation errors by property name; HasErrors is true once any
 * entry exists.
 */
using System.Collections.Generic;
using System.Linq;
using FENRENOR.Infrastructure.Application;

namespace FENRENOR.Infrastructure.Validation
{
    public abstract class ValidatedModelBase:IValidatable
    {
        public Dictionary<string, ErrorModel> Errors { get; set; } = new Dictionary<string, ErrorModel>();

        public virtual bool HasErrors => Errors.Any();
    }
}
