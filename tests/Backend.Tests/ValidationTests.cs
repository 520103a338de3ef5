/*
 * Checks the validator factory and two validator kinds. The factory reads the Validator attribute
 * on a model type to choose its validator. An entity validator records errors into the model's own
 * Errors dictionary, keyed by property with integer codes. A throwable validator raises a
 * ValidationException that carries the same code and message data. The last test covers three
 * rejections: a model without the attribute, an attribute naming a non-validator type, and a
 * request for a validator kind the attribute does not supply.
 */
using FENRENOR.Infrastructure.Attributes;
using FENRENOR.Infrastructure.Validation;
using FENRENOR.Infrastructure.Validation.Factory;
using FluentValidation;
using ValidationException = PegasusLoggingService.Infrastructure.Exceptions.ValidationException;

namespace Backend.Tests;

[Validator(typeof(CustomerValidator))]
public class Customer : ValidatedModelBase
{
    public string? Name { get; set; }
    public int Age { get; set; }
}

public class CustomerValidator : PegasusEntityValidator<Customer>
{
    public CustomerValidator()
    {
        // Codes are given as strings but are read back as integer Code values, for example "101"
        // becomes 101.
        RuleFor(c => c.Name).NotEmpty().WithErrorCode("101").MaximumLength(3).WithErrorCode("102");
        RuleFor(c => c.Age).GreaterThan(17).WithErrorCode("103");
    }
}

[Validator(typeof(TransferValidator))]
public class Transfer : IValidatable
{
    public decimal Amount { get; set; }
}

public class TransferValidator : PegasusThrowableValidator<Transfer>
{
    public TransferValidator()
    {
        RuleFor(t => t.Amount).GreaterThan(0).WithErrorCode("201").WithMessage("Amount must be positive");
    }
}

public class Unvalidated : IValidatable
{
}

[Validator(typeof(string))]
public class WronglyValidated : IValidatable
{
}

public class ValidationTests
{
    /// <summary>
    /// Fully qualified to pin the factory interface from the project's own Validation.Factory
    /// namespace.
    /// </summary>
    private readonly FENRENOR.Infrastructure.Validation.Factory.IValidatorFactory _factory = new ValidatorFactory();

    [Fact]
    public async Task EntityValidator_RecordsTheFirstErrorPerProperty()
    {
        // The empty name fails NotEmpty with 101. The length rule passes, since 0 is at most 3.
        // Age 12 fails GreaterThan(17) with 103, so exactly two errors are expected.
        var customer = new Customer { Name = "", Age = 12 };

        var validator = _factory.GetValidator<PegasusEntityValidator<Customer>, Customer>(customer);
        var result = await validator.ValidateEntityAsync(customer, "draft");

        Assert.IsType<CustomerValidator>(validator);
        Assert.False(result.IsValid);
        // The workflow state passed to ValidateEntityAsync is kept on the validator.
        Assert.Equal("draft", validator.WorkflowState);
        Assert.True(customer.HasErrors);
        Assert.Equal(101, customer.Errors["Name"].Code);
        Assert.Equal(103, customer.Errors["Age"].Code);
        Assert.Equal(2, customer.Errors.Count);
    }

    [Fact]
    public async Task ThrowableValidator_ThrowsTheErrors()
    {
        var transfer = new Transfer { Amount = -5 };
        var validator = _factory.GetValidator<PegasusThrowableValidator<Transfer>, Transfer>(transfer);

        // A negative amount makes ValidateEntityAsync throw instead of returning a failed result.
        // A positive amount returns a valid result normally.
        var exception = await Assert.ThrowsAsync<ValidationException>(() => validator.ValidateEntityAsync(transfer));

        Assert.Equal(201, exception.Errors["Amount"].Code);
        Assert.Equal("Amount must be positive", exception.Errors["Amount"].Message);
        Assert.True((await validator.ValidateEntityAsync(new Transfer { Amount = 1 })).IsValid);
    }

    [Fact]
    public void GetValidator_RejectsAMissingOrWrongValidator()
    {
        // Unvalidated carries no Validator attribute at all.
        Assert.Contains("No validator specified",
            Assert.Throws<Exception>(() => _factory.GetValidator<PegasusThrowableValidator<Unvalidated>, Unvalidated>(new Unvalidated())).Message);
        // The attribute names string, which is no validator type.
        Assert.Contains("does not implement IEntityValidator",
            Assert.Throws<Exception>(() => _factory.GetValidator<PegasusThrowableValidator<WronglyValidated>, WronglyValidated>(new WronglyValidated())).Message);
        // Customer's attribute names an entity validator, not the throwable validator kind
        // requested here.
        Assert.Contains("does not implement",
            Assert.Throws<Exception>(() => _factory.GetValidator<PegasusThrowableValidator<Customer>, Customer>(new Customer())).Message);
    }
}
