/*
 * An action filter that checks bound action arguments against the ValidationAttributes placed
 * directly on the parameters and records failures in ModelState. It then turns any ModelState
 * error, including ones raised by model binding, into an ArgumentException whose message joins all
 * messages with " | ". Where CustomExceptionFilterAttribute is applied, that exception becomes 400
 * Bad Request.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using System.Web.Http.ModelBinding;
using log4net;
using Zenlelin.Domain.Core.Exceptions;

namespace Gateway.Filters
{
    public class WebApiModelStateFilterAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            foreach (var httpParameterDescriptor in actionContext.ActionDescriptor.GetParameters())
            {
                // Only parameters present in ActionArguments are checked; a parameter whose key is
                // absent has its attributes skipped.
                if (actionContext.ActionArguments.ContainsKey((httpParameterDescriptor.ParameterName)))
                {
                    Validate(httpParameterDescriptor,
                        actionContext.ActionArguments[httpParameterDescriptor.ParameterName],
                        actionContext.ModelState);
                }
            }

            if (!actionContext.ModelState.IsValid)
            {
                throw new ArgumentException(string.Join(" | ",
                    actionContext.ModelState.Values.SelectMany(v => v.Errors).Select(modelError =>
                    {
                        // Each error contributes its own message, otherwise its exception's
                        // message, otherwise an empty string, so the joined text can contain empty
                        // segments such as "a |  | b".
                        var message = string.Empty;
                        if (modelError.ErrorMessage != string.Empty)
                        {
                            message = modelError.ErrorMessage;
                        }
                        else if (modelError.Exception != null && modelError.Exception.Message != string.Empty)
                        {
                            message = modelError.Exception.Message;
                        }

                        return message;
                    })));
            }
        }

        private void Validate(HttpParameterDescriptor httpParameterDescriptor, object argument,
            ModelStateDictionary modelState)
        {
            // checks all validation attributes defined on the parameter
            foreach (ValidationAttribute validationAttribute in httpParameterDescriptor
                .GetCustomAttributes<ValidationAttribute>())
            {
                // IsValid receives the bound argument itself; for example, a [Range(1, 10)]
                // parameter named count bound to 0 adds "The field count must be between 1 and
                // 10." under the key count.
                if (!validationAttribute.IsValid(argument))
                {
                    modelState.AddModelError(httpParameterDescriptor.ParameterName,
                        validationAttribute.FormatErrorMessage(httpParameterDescriptor.ParameterName));
                }
            }
        }
    }

}
