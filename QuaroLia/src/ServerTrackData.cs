/*
 * Per-track server data read from JSON by DataService.GetTrackData. Because of
 * MemberSerialization.OptIn, only members marked JsonProperty are read or written.
 */
using System;
using Newtonsoft.Json;

namespace QuaroLia
{
    [JsonObject(MemberSerialization.OptIn)]
    [Serializable]
    public class ServerTrackData
    {
        [JsonProperty]
        public string id;
        [JsonProperty]
        public string trackGuid;
        [JsonProperty]
        public int lapcount;
        [JsonProperty]
        public Weather weather;
        /// <summary>
        /// Best and worst lap times are kept for each tyre type: soft, hard and wet.
        /// </summary>
        [JsonProperty]
        public float bestSoftTime;
        [JsonProperty]
        public float bestHardTime;
        [JsonProperty]
        public float bestWetTime;
        [JsonProperty]
        public float worstSoftTime;
        [JsonProperty]
        public float worstHardTime;
        [JsonProperty]
        public float worstWetTime;
    }
}
