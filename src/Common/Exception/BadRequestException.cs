/*
 * Defines the exceptions this library throws to report failed requests. BizException keeps its
 * status as an ErrorType, while BadRequestException stores an int, so its ErrorType overloads cast
 * the enum and its int overload keeps a raw code as given. WebEncryptionException carries only a
 * message.
 */
using BrabeRio.Core.Exception;

namespace BrabeRio.ApiAuthorization.Common.Exception
{
    public class BizException: AppFriendlyException
    {
        public BizException(string message, object model, ErrorType status, object addition = null)
        {
            Message = message;
            Addition = addition;
            Model = model;
            Status = status;
        }

        /// <summary>
        /// Same data as the message-first constructor; in this model-first form the message
        /// defaults to an empty string.
        /// </summary>
        public BizException(object model, ErrorType status, string message = "", object addition = null)
        {
            Model = model;
            Status = status;
            Message = message;
            Addition = addition;
        }

        public string Message { get; private set; }
        public object Addition { get; set; }
        public object Model { get; private set; }
        public ErrorType Status { get; private set; }
    }
    public class BadRequestException : AppFriendlyException
    {


        
        /// <summary>
        /// Stores the number as given, with no check that it matches an ErrorType value.
        /// </summary>
        public BadRequestException(string message, object model, int status, object addition = null)
        {
            Message = message;
            Addition = addition;
            Model = model;
            Status = status;
        }

        public BadRequestException(string message, object model, ErrorType status, object addition = null)
        {
            Message = message;
            Addition = addition;
            Model = model;
            // The enum's underlying numeric value becomes Status, so callers reading Status get a
            // number rather than the ErrorType member.
            Status = (int)status;
        }

        public BadRequestException(object model, ErrorType status, string message = "", object addition = null)
        {
            Model = model;
            Status = (int)status;
            Message = message;
            Addition = addition;
        }

        public string Message { get; private set; }
        /// <summary>
        /// Addition is the only publicly settable property, so extra detail can be attached after
        /// construction.
        /// </summary>
        public object Addition { get; set; }
        public object Model { get; private set; }
        public int Status { get; private set; }
    }

    public class WebEncryptionException : System.Exception
    {
        public WebEncryptionException(string message) : base(message)
        {
        }
    }
}
