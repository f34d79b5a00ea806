/*
 * Sends download and player events as POSTs to the tracking endpoints and swallows every failure,
 * so callers awaiting the returned task never see an exception.
 */
using System;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Silverlight_renroto.Core.Services;

namespace Silverlight_renroto.Core.Impl.Services
{
    /// <summary>Fire-and-forget pings; failures are dropped.</summary>
    public class TrackingWebService : ITrackingWebService
    {
        public Task TraceDownloadActionAsync(string videoId)
        {
            return Post("/api/tracking/download", new Ping { Type = "Download", VideoId = videoId });
        }

        public Task TracePlayerActionAsync(PlayerPingType type, string videoId, TimeSpan position)
        {
            // The position is sent as total seconds, so 1 minute 30.5 seconds becomes 90.5. The
            // type is sent as the enum member's name.
            return Post("/api/tracking/player", new Ping { Type = type.ToString(), VideoId = videoId, Position = position.TotalSeconds });
        }

        static async Task Post(string path, Ping ping)
        {
            try
            {
                // Sent with the user's token when there is one, so a 401 here can still mark the
                // sign-in invalid inside ApiClient.
                await ApiClient.SendAsync(HttpMethod.Post, path, ping);
            }
            catch (Exception)
            {
            }
        }

        [DataContract]
        class Ping
        {
            [DataMember(Name = "type")] public string Type { get; set; }
            [DataMember(Name = "videoId")] public string VideoId { get; set; }
            /// <summary>Seconds.</summary>
            [DataMember(Name = "position")] public double Position { get; set; }
        }
    }
}
