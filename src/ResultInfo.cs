/*
 * Defines the JSON envelope the API returns: a numeric status, a message, a model, and an
 * extension map that always carries the server time as systime. Every constructor funnels into one
 * of two full constructors. These fill a blank message from the status and, when given a status
 * code, also set the current HTTP response status as a side effect. The non-generic ResultInfo
 * fixes the model type to object and is what the static Success and Fail helpers return.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json;
using System;
using BrabeRio.Core;

namespace BrabeRio.ApiAuthorization;

[Serializable]
public class ResultInfo : ResultInfo<object>
{
  
    public ResultInfo(object model) : base(model)
    {
    }

    public ResultInfo(ErrorType status, object model) : base(status, model)
    {
    }

    public ResultInfo(ErrorType status, string message, object model) : base(status, message, model)
    {
    }

    public ResultInfo(int status, object model) : base(status, model)
    {
    }

    public ResultInfo(int status, string message, object model) : base(status, message, model)
    {
    }

    public ResultInfo(string message, object model) : base(message, model)
    {
    }

    public ResultInfo(ErrorType status, string message, object model, object additional) : base(status, message, model, additional)
    {
    }
    
    /// <summary>
    /// Parameter-validation failure carrying the given message and a null model.
    /// </summary>
    public static ResultInfo UnValidate(string message)
    {
        return Fail(ErrorType.ParameterException,message, null);
    }

   
}

[Serializable]
public class ResultInfo<T>
{
    public ResultInfo(T model) : this(ErrorType.None, string.Empty, model, null)
    {
    }

    public ResultInfo(ErrorType status, T model) : this(status, string.Empty, model, null)
    {
    }

    public ResultInfo(ErrorType status, string message, T model) : this(status, message, model, null)
    {
    }

    public ResultInfo(int status, T model) : this(status, string.Empty, model, null)
    {
    }

    public ResultInfo(int status, string message, T model) : this(status, message, model, null)
    {
    }

    /// <summary>
    /// A message given without a status counts as an error: the status becomes
    /// CustomizeErrorPrompts, not None.
    /// </summary>
    public ResultInfo(string message, T model) : this(ErrorType.CustomizeErrorPrompts, message, model, null)
    {
    }

    /// <summary>
    /// Variants that take httpStatusCode also change the live response status through the full
    /// constructor.
    /// </summary>
    public ResultInfo(ErrorType status, string message, T model, int httpStatusCode) : this(status, message, model, null, httpStatusCode)
    {
    }

    public ResultInfo(int status, string message, T model, int httpStatusCode) : this(status, message, model, null, httpStatusCode)
    {
    }

    /// <summary>
    /// Factories on the generic class still build the non-generic ResultInfo, so the model is
    /// stored as object.
    /// </summary>
    public static ResultInfo Success(string message, T model)
    {
        return new ResultInfo(ErrorType.None, message, model);
    }
    
    public static ResultInfo Success()
    {
        // An empty object rather than null, so the serialized model is {}.
        return new ResultInfo(ErrorType.None, new object());
    }
    
    public static ResultInfo Success(T model)
    {
        return new ResultInfo(ErrorType.None,"", model);
    }
    
    public static ResultInfo Success(bool isSuccess)
    {
        if (isSuccess)
        {
            return new ResultInfo(ErrorType.None, new object()); 
        }
        else
        {
            // A false input maps to GetDataException. Because the message is empty, the text
            // becomes that enum's name.
            return new ResultInfo(ErrorType.GetDataException, new object());
        }
    }

    public static ResultInfo Fail(ErrorType error, string message, T model)
    {
        return new ResultInfo(error, message, model);
    }

    public static ResultInfo Fail(ErrorType error, string message)
    {
        return new ResultInfo(error, message, new object());
    }

    public static ResultInfo Fail(int error, string message, T model)
    {
        return new ResultInfo(error, message, model);
    }

    public ResultInfo(ErrorType status, string message, T model, object additional, int? statusCode = null)
    {
        // Only callers that pass a status code touch the response. Outside a request the
        // HttpContext is null and the code is ignored.
        if (statusCode.HasValue)
        {
            var httpContext = ServiceLocator.App.HttpContext;
            if (httpContext?.Response != null)
            {
                httpContext.Response.StatusCode = statusCode.Value;
            }
        }

        Status = (int)status;
        Message = message ?? string.Empty;
        Model = model;

        // A blank message on a non-None status is replaced by the enum name, so clients always see
        // text for an error.
        if (string.IsNullOrEmpty(Message) && status != ErrorType.None)
        {
            Message = status.ToString();
        }

        // Public properties of the additional object become map entries. systime is written last,
        // in UTC Unix milliseconds, and replaces any entry with the same name.
        routeValues = new RouteValueDictionary(additional);
        routeValues["systime"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    public ResultInfo(int status, string message, T model, object additional, int? statusCode = null)
    {
        if (statusCode.HasValue)
        {
            var httpContext = ServiceLocator.App.HttpContext;
            if (httpContext?.Response != null)
            {
                httpContext.Response.StatusCode = statusCode.Value;
            }
        }

        Status = status;
        Message = message ?? string.Empty;
        Model = model;

        // An integer status supplies its number as text: status 500 with an empty message gives
        // "500".
        if (string.IsNullOrEmpty(Message) && status != 0)
        {
            Message = status.ToString();
        }

        this.routeValues = new RouteValueDictionary(additional);
        this.routeValues["systime"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    [JsonProperty("status")]
    public int Status { get; private set; }

    [JsonProperty("msg")]
    public string Message { get; private set; }

    /// <summary>
    /// Serialized as ext. It has no setter, so its entries come only from the constructor.
    /// </summary>
    [JsonProperty("ext")]
    public object Addition
    {
        get { return routeValues; }
    }

    [JsonProperty("model")]
    public T Model { get; private set; }

    private readonly RouteValueDictionary routeValues;
}
