/*
 * An exception filter that logs every unhandled action exception and replaces the response with a
 * body holding the exception's type name and message. The status code is chosen from the exception
 * type, and any unlisted type stays at 500.
 */
using log4net;
using Zenlelin.Domain.Core.Exceptions;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Web;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace Gateway.Filters
{
    public class CustomExceptionFilterAttribute : ExceptionFilterAttribute
    {
        private static readonly ILog log =
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public override void OnException(HttpActionExecutedContext context)
        {
            log.Error(context.Exception);

            HttpStatusCode status = HttpStatusCode.InternalServerError;

            // The checks use is, so subclasses match their bases and order matters:
            // ArgumentNullException is already an ArgumentException, and an
            // ObjectDisposedException, being an InvalidOperationException, lands on 405.
            if (context.Exception is ArgumentNullException ||
                context.Exception is ArgumentException ||
                context.Exception is FormatException ||
                context.Exception is AccessRestrictedException)
            {
                status = HttpStatusCode.BadRequest;
            }
            else if (context.Exception is FileNotFoundException ||
                    context.Exception is RecordNotFoundException)
            {
                // Missing files and missing records are both reported as 410 Gone.
                status = HttpStatusCode.Gone;
            }
            else if (context.Exception is InvalidOperationException)
            {
                status = HttpStatusCode.MethodNotAllowed;
            }
            else if (context.Exception is NotImplementedException || context.Exception is NotSupportedException)
            {
                status = HttpStatusCode.NotImplemented;
            }
            else if (context.Exception is UnauthorizedAccessException)
            {
                status = HttpStatusCode.Unauthorized;
            }
            else if (context.Exception is AccessForbiddenException)
            {
                status = HttpStatusCode.Forbidden;
            }

            // Content negotiation picks the serializer; for a FormatException the body holds
            // Exception "FormatException" and that exception's message.
            context.Response = context.Request.CreateResponse(status, new {
                Exception = context.Exception.GetType().Name,
                ErrorMessage = context.Exception.Message
            });
        }
    }
}
