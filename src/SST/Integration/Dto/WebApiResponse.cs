using System.Net;

namespace SST.Integration.Dto
{
    /// <summary>
    /// Outcome of a web API call: success flag, status code and parsed body.
    /// </summary>
    public class WebApiResponse<T>
    {
        public bool IsSucceded { get; set; }
        public HttpStatusCode StatusCode { get; set; }
        public T Response { get; set; }
    }
}
