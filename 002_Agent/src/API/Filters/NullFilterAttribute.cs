/*
 * After an action runs, replaces its response with a 404 whenever the response carries no non-null
 * content value, so an action can report "not found" by returning null.
 */
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Filters;

namespace Agent.API.Filters
{
    public class NullFilterAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuted(HttpActionExecutedContext actionExecutedContext)
        {
            HttpResponseMessage response = actionExecutedContext.Response;
            object responseValue;
            var notNull = response.TryGetContentValue(out responseValue);
            if (!notNull)
            {
                throw new HttpResponseException(HttpStatusCode.NotFound);
            }
        }
    }
}
