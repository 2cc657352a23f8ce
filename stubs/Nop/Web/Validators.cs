// Stand-in for nopCommerce (Nop.Web.Framework.Validators): the base of model validators and the
// MVC wiring that runs the validator of each posted model and puts its errors into ModelState.
using FluentValidation;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Web.Framework.Validators;

/// <summary>Base of the FluentValidation validators of admin models.</summary>
public abstract class BaseNopValidator<TModel> : AbstractValidator<TModel> where TModel : class
{
}

public static class ValidatorExtensions
{
    /// <summary>Uses the text the task yields (e.g. a locale resource) as the rule's message.</summary>
    public static IRuleBuilderOptions<TModel, TProperty> WithMessageAwait<TModel, TProperty>(
        this IRuleBuilderOptions<TModel, TProperty> rule, Task<string> message) =>
        rule.WithMessage(_ => message.GetAwaiter().GetResult());

    /// <summary>Registers each validator among the types for the models it validates, and the
    /// filter that runs them.</summary>
    public static void AddNopValidators(this IServiceCollection services, IEnumerable<Type> types)
    {
        foreach (var type in types.Where(t => typeof(IValidator).IsAssignableFrom(t)))
            foreach (var contract in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IValidator<>)))
                services.AddTransient(contract, type);
        services.Configure<Microsoft.AspNetCore.Mvc.MvcOptions>(options => options.Filters.Add<ValidatorActionFilter>());
    }
}

/// <summary>Validates each action argument that has a registered validator and adds the errors to
/// ModelState under the property names.</summary>
public class ValidatorActionFilter : IAsyncActionFilter
{
    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        foreach (var argument in context.ActionArguments.Values.Where(value => value != null))
        {
            var validatorType = typeof(IValidator<>).MakeGenericType(argument.GetType());
            if (context.HttpContext.RequestServices.GetService(validatorType) is not IValidator validator)
                continue;
            var result = await validator.ValidateAsync(new ValidationContext<object>(argument), context.HttpContext.RequestAborted);
            foreach (var error in result.Errors)
                context.ModelState.AddModelError(error.PropertyName, error.ErrorMessage);
        }
        await next();
    }
}
