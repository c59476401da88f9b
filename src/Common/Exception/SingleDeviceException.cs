/*
 * Mirrors BadRequestException for the single-device case: message, model, addition and an integer
 * status, filled either from a raw int or from an ErrorType cast to its numeric value.
 */
using BrabeRio.Core.Exception;

namespace BrabeRio.ApiAuthorization.Common.Exception
{
    public class SingleDeviceException : AppFriendlyException
    {

        public SingleDeviceException(string message, object model, int status, object addition = null)
        {
            Message = message;
            Addition = addition;
            Model = model;
            Status = status;
        }

        public SingleDeviceException(string message,object model, ErrorType status, object addition = null)
        {
            Message = message;
            Addition = addition;
            Model = model;
            Status = (int)status;
        }

        /// <summary>
        /// Model-first form; the message defaults to empty and the ErrorType is cast to int as in
        /// the other overload.
        /// </summary>
        public SingleDeviceException(object model, ErrorType status, string message = "", object addition = null)
        {
            Model = model;
            Status = (int)status;
            Message = message;
            Addition = addition;
        }

        public string Message { get; private set; }

        public object Addition { get; set; }
        public object Model { get; private set; }
        public int Status { get; private set; }
    }
}
