// Stand-in for ServiceStack.Client, which no registry here serves (see README.md, "Replacements in stubs/").
// Only the members that the client's code calls: real HTTP to the base URL, with JSON through ServiceStack.Text.
using System;
using System.Collections.Specialized;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace ServiceStack
{
    /// <summary>
    /// Marks a request type with the type of its response.
    /// </summary>
    public interface IReturn<TResponse>
    {
    }

    /// <summary>
    /// The outcome of <see cref="JsonServiceClient.Api{TResponse}"/>: the response, or the error that came instead.
    /// </summary>
    public class ApiResult<TResponse>
    {
        public TResponse Response { get; set; }
        public string ErrorMessage { get; set; }
        public bool Succeeded => ErrorMessage == null;
    }

    public class JsonServiceClient
    {
        private static readonly HttpClient httpClient = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        private readonly string baseUrl;

        public JsonServiceClient(string baseUrl)
        {
            this.baseUrl = baseUrl.TrimEnd('/');
        }

        public TimeSpan? Timeout { get; set; }
        public string UserAgent { get; set; }

        /// <summary>
        /// Called when the server answers 401 Unauthorized.
        /// </summary>
        public Action OnAuthenticationRequired { get; set; }

        /// <summary>
        /// Sent with every request.
        /// </summary>
        public NameValueCollection Headers { get; } = new NameValueCollection();

        /// <summary>
        /// Posts the request as JSON to the reply route of its type, {baseUrl}/json/reply/{TypeName}.
        /// </summary>
        public ApiResult<TResponse> Api<TResponse>(IReturn<TResponse> request)
        {
            using var timeout = new System.Threading.CancellationTokenSource(Timeout ?? TimeSpan.FromSeconds(100));
            using var message = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/json/reply/{request.GetType().Name}")
            {
                Content = new StringContent(request.ToJson(), Encoding.UTF8, "application/json")
            };
            message.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
            foreach (string name in Headers)
            {
                message.Headers.TryAddWithoutValidation(name, Headers[name]);
            }

            try
            {
                using var response = httpClient.Send(message, timeout.Token);
                var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    OnAuthenticationRequired?.Invoke();
                }

                return response.IsSuccessStatusCode
                    ? new ApiResult<TResponse> { Response = body.FromJson<TResponse>() }
                    : new ApiResult<TResponse> { ErrorMessage = $"{(int)response.StatusCode} {response.ReasonPhrase}: {body}" };
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                return new ApiResult<TResponse> { ErrorMessage = e.Message };
            }
        }

        /// <summary>
        /// Gets the URL (absolute, or relative to the base URL). Only the raw <see cref="HttpWebResponse"/> is asked for.
        /// </summary>
        public TResponse Get<TResponse>(string relativeOrAbsoluteUrl)
        {
            var request = WebRequest.CreateHttp(relativeOrAbsoluteUrl.Contains("://")
                ? relativeOrAbsoluteUrl
                : $"{baseUrl}/{relativeOrAbsoluteUrl.TrimStart('/')}");
            request.UserAgent = UserAgent;
            request.Headers.Add(Headers);
            if (Timeout != null)
            {
                request.Timeout = (int)Timeout.Value.TotalMilliseconds;
            }

            return (TResponse)(object)request.GetResponse();
        }
    }

    /// <summary>
    /// The sign-in request; the provider "logout" signs the session out.
    /// </summary>
    public class Authenticate : IReturn<AuthenticateResponse>
    {
        public string provider { get; set; }
    }

    public class AuthenticateResponse
    {
    }
}
