/*
 * Holds the details of one logged API call: controller and action, client address and port, HTTP
 * method, timing, operator, request and response contents, and status code. The type is marked
 * Serializable and implements ICloneable through a member-wise Clone.
 */
using Microsoft.AspNetCore.Http.Features;

namespace BrabeRio.ApiAuthorization.Model
{
    /// <summary>
    /// 操作日志
    /// </summary>
    [Serializable]
    public class ApiActionDescriptorModel : ICloneable
    {
        /// <summary>
        /// 操作方法名称
        /// </summary>
        public string ActionName { get; set; }

        /// <summary>
        /// 控制器名称
        /// </summary>
        public string ControllerName { get; set; }


        /// <summary>
        /// 请求Ip
        /// </summary>
        public string RequestIp { get; set; }


        /// <summary>
        /// Http 方法
        /// </summary>
        public string HttpMethod { get; set; }

        /// <summary>
        /// 请求端口
        /// </summary>
        public string RequestPort { get; set; }

        /// <summary>
        /// 执行时间
        /// </summary>
        public long ExecutTime { get; set; }

        /// <summary>
        /// 操作人
        /// </summary>
        public string Operator { get; set; }

        /// <summary>
        /// 操作时间
        /// </summary>
        public DateTime OperaTime { get; set; }

        /// <summary>
        /// RequestBody
        /// </summary>
        public object RequestBody { get; set; }

        /// <summary>
        /// queryString
        /// </summary>
        public string QueryString { get; set; }

        /// <summary>
        /// ResposeBody
        /// </summary>
        public string ResposeBody { get; set; }

        /// <summary>
        /// 响应状态码
        /// </summary>
        public int ResposeStatusCode { get; set; }

        public string UserId { get;  set; }

        public string RealIp { get; set; }

        /// <summary>
        /// Headers is typed as object, so any header representation can be stored here.
        /// </summary>
        public object Headers { get; set; }

        /// <summary>
        /// 克隆
        /// </summary>
        /// <returns></returns>
        public object Clone()
        {
            // Shallow copy: RequestBody and Headers are object references that the clone shares
            // with the original, so changing one object's contents affects both. Every property is
            // listed by hand, so a newly added property must also be added here or clones will
            // leave it at its default value.
            return new ApiActionDescriptorModel()
            {
                ActionName = this.ActionName,
                ControllerName = this.ControllerName,
                RequestIp = this.RequestIp,
                HttpMethod = this.HttpMethod,
                RequestPort = this.RequestPort,
                ExecutTime = this.ExecutTime,
                Operator = this.Operator,
                OperaTime = this.OperaTime,
                RequestBody = this.RequestBody,
                QueryString = this.QueryString,
                ResposeBody = this.ResposeBody,
                ResposeStatusCode = this.ResposeStatusCode,
                UserId = this.UserId,
                RealIp = this.RealIp,
                Headers = this.Headers,
            };
        }
    }
}
