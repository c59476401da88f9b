/*
 * Replaces the action's result with a validation failure when model binding left errors, so the
 * action body never runs.
 */
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace BrabeRio.ApiAuthorization.Filter
{
    public class ModelValidateAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext context)
        {
            if (!context.ModelState.IsValid)
            {
                StringBuilder sb = new();
                foreach (var key in context.ModelState.Keys)
                {
                    foreach (var item in context.ModelState[key].Errors)
                    {

                        if (item.Exception == null)
                        {
                            // A plain validation error contributes only its message, for example
                            // "Name is required,".
                            sb.AppendFormat("{0},", item.ErrorMessage);
                        }
                        else
                        {

                            // A binding exception is prefixed with its key and prefers the inner
                            // exception's message, giving the form "Age-<message>,".
                            sb.AppendFormat("{0}-{1},", key, item.Exception.InnerException != null ? item.Exception.InnerException.Message : item.Exception.Message);
                        }
                    }

                    // Stops after the first key that has errors, so only that key's errors are
                    // reported, even if later keys have errors.
                    if (sb.Length > 0)
                    {
                        break;
                    }
                }

                // The trailing comma is trimmed, so "Name is required," becomes "Name is
                // required"; setting Result short-circuits the action.
                context.Result = new JsonResult(ResultInfo.UnValidate(sb.ToString().TrimEnd(',')));
            }

            base.OnActionExecuting(context);
        }
    }
}
