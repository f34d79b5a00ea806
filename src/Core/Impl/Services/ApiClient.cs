using System;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using NExtensions.InversionOfControl;
using Silverlight_renroto.Core.Configuration;
using Silverlight_renroto.Core.Helpers;
using Silverlight_renroto.Core.Messaging;
using Silverlight_renroto.Core.Services;

namespace Silverlight_renroto.Core.Impl.Services
{
    /// <summary>An error answer of the API: its HTTP status and the "error" code of its body.</summary>
    public class ApiException : Exception
    {
        public ApiException(HttpStatusCode statusCode, string error) : base(statusCode + " " + error)
        {
            StatusCode = statusCode;
            Error = error;
        }

        public HttpStatusCode StatusCode { get; }
        public string Error { get; }
        public bool IsDeviceLimit => Error == "device_limit";
    }

    /// <summary>
    /// JSON over HTTP to the API host of the settings, with the user's token (X-Auth-Token) and this install's
    /// device id (X-Device-Id). A refused token (401) or the device-limit answer marks the sign-in invalid (the
    /// expired state) until the token is accepted again; the device-limit answer also sends TooMuchDevicesMessage.
    /// Transport failures (no network, API unreachable) throw HttpRequestException or TaskCanceledException.
    /// </summary>
    static class ApiClient
    {
        internal static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public static async Task<T> GetAsync<T>(string path)
        {
            return Json.Read<T>(await SendAsync(HttpMethod.Get, path));
        }

        public static async Task<string> SendAsync(HttpMethod method, string path, object body = null, bool signedIn = true)
        {
            var user = IoC.Get<IUserInfoManager>();
            var request = new HttpRequestMessage(method, new Uri(new Uri(IoC.Get<IConfiguration>().ApiServiceHost), path));
            var token = signedIn && !string.IsNullOrEmpty(user.AuthenticationToken) ? user.AuthenticationToken : null;
            if (token != null)
            {
                request.Headers.Add("X-Auth-Token", token);
            }
            request.Headers.Add("X-Device-Id", user.DeviceId);
            if (body != null)
            {
                request.Content = new StringContent(Json.Write(body), Encoding.UTF8, "application/json");
            }
            using (var response = await Http.SendAsync(request))
            {
                var text = await response.Content.ReadAsStringAsync();
                string code = null;
                try
                {
                    code = response.IsSuccessStatusCode ? null : Json.Read<ApiError>(text)?.Error;
                }
                catch (SerializationException)
                {
                }
                var error = new ApiException(response.StatusCode, code);
                if (token != null)
                {
                    user.IsAuthenticationValid = response.StatusCode != HttpStatusCode.Unauthorized && !error.IsDeviceLimit;
                }
                if (response.IsSuccessStatusCode)
                {
                    return text;
                }
                if (error.IsDeviceLimit)
                {
                    Messenger.Default.Send(new TooMuchDevicesMessage());
                }
                throw error;
            }
        }

        [DataContract]
        class ApiError
        {
            [DataMember(Name = "error")] public string Error { get; set; }
        }
    }
}
