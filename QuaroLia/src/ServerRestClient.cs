/*
 * Sends match data as JSON POST requests carrying a bearer token, and reports each outcome to one
 * callback at a time. StartRace, EndRace and ForfeitRace go through send, which fires the request,
 * only disposes whatever response comes back, and reports success at once with an empty
 * dictionary. PurchaseBoosts goes through sendAndAwait, which waits for the response and passes it
 * to handleResponse. Both paths share m_request and m_callback, so a new request throws while one
 * is pending. finish calls the callback and then clears both fields.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace QuaroLia
{
    public class ServerRESTClient
	{
        /// <summary>
        /// Base address of the web service; a host sets it before the first request.
        /// </summary>
        public static string Url = "http://game-server.example:3000";
        /// <summary>
        /// Endpoint paths are appended to Url, both in createRequest and in the log lines.
        /// </summary>
        const string k_startMatch = "/service/api/game/startmatch";
        const string k_purchaseBoosts = "/service/api/game/purchaseboosts";
        const string k_endMatch = "/service/api/game/endmatch";
        const string k_forfeitMatch = "/service/api/game/forfeitmatch";
        /// <summary>
        /// In milliseconds: 20 * 1000 = 20000, i.e. 20 seconds per request.
        /// </summary>
        const int k_timeout = 20 * 1000;

		/// <summary>
		/// Sent as "Bearer " + token in each request's Authorization header; the constructor only
		/// logs a null or empty token.
		/// </summary>
		string m_token;

        /// <summary>
        /// Set from createRequest until finish clears it; IsWaiting reports whether it is non-null.
        /// </summary>
        HttpWebRequest m_request;
        /// <summary>
        /// Callback for the pending request; finish takes it and then clears it.
        /// </summary>
        Action<bool, IDictionary<string, object>> m_callback;

		public ServerRESTClient(string token)
		{
            HDebug.Log(string.IsNullOrEmpty(token) ? "[ServerRESTClient] - No token passed into ServerRESTClient" : "[ServerRESTClient] - New ServerRESTClient created");
			m_token = token;
		}

        public bool IsWaiting
        {
            get { return m_request != null; }
        }

        /// <summary>
        /// The callback runs synchronously on the caller's thread, before any response arrives, so
        /// it never sees server data or server errors; only a failure while writing the body
        /// reaches it as an error.
        /// </summary>
        void send(string endpoint, object obj, Action<bool, IDictionary<string, object>> callback)
        {
            HDebug.Log("[ServerRESTClient] - Sending RESTful message to " + Url + endpoint);

            // Throws before m_callback is overwritten, so the pending request keeps its own
            // callback.
            if (IsWaiting)
            {
                throw new Exception("Multiple concurrent requests not supported");
            }
            // Stored only once no request is in flight, because finish reads m_callback.
            m_callback = callback;

            // Anonymous objects serialize with their property names as keys, e.g. new { series = 3
            // } becomes {"series":3}.
            string json = JsonConvert.SerializeObject(obj);
            HDebug.Log("[ServerRESTClient] - Payload: " + json);

            m_request = createRequest(endpoint, json);
            if (m_request != null)
            {
                m_request.GetResponseAsync().ContinueWith(task =>
                {
                    // Disposing the response releases its connection; an error status arrives as
                    // a WebException that holds the response.
                    WebResponse response = task.Status == TaskStatus.RanToCompletion ? task.Result : (task.Exception?.InnerException as WebException)?.Response;
                    response?.Dispose();
                });
            }
            // Because finish clears m_request here, IsWaiting is already false when send returns.
            finish(true, new Dictionary<string, object>());
        }

        /// <summary>
        /// Unlike send, reports the outcome only when the response arrives, through handleResponse
        /// or awaitResponse's failure paths.
        /// </summary>
        void sendAndAwait(string endpoint, object obj, Action<bool, IDictionary<string, object>> callback)
		{
			HDebug.Log("[ServerRESTClient] - Sending RESTful message to " + Url + endpoint);

			if (IsWaiting)
			{
				throw new Exception("Multiple concurrent requests not supported");
			}
			m_callback = callback;

			string json = JsonConvert.SerializeObject(obj);
			HDebug.Log("[ServerRESTClient] - Payload: " + json);

			m_request = createRequest(endpoint, json);
			// A null request means createRequest has already reported the failure through finish,
			// so there is nothing left to await.
			if (m_request != null)
			{
                awaitResponse();
			}
		}

        /// <summary>
        /// async void, so every failure is finished here: a response that can't be read (for
        /// example a body that is not a JSON object) is reported like a transport failure.
        /// </summary>
        async void awaitResponse()
        {
            // HttpWebRequest faults this task with a WebException for error statuses such as 404
            // or 500, so those reach the first catch below and never reach handleResponse.
            Task<WebResponse> task = m_request.GetResponseAsync();
            try
            {
                // The using block disposes the response after handleResponse, also when
                // handleResponse throws.
                using (WebResponse webResponse = await task)
                {
                    handleResponse(webResponse);
                }
            }
            catch (WebException ex)
            {
                Console.WriteLine(String.Format("[ServerRESTClient] - {0} {1}", m_request.Address, ex.Message));
                finish(false, parseWebException(ex));
            }
            catch (Exception ex)
            {
                Console.WriteLine(String.Format("[ServerRESTClient] - {0} {1}", m_request.Address, ex.Message));
                finish(false, new Dictionary<string, object> { { "error", ex.Message } });
            }
        }

        /// <summary>
        /// errorCode holds the WebExceptionStatus as an int (e.g. ProtocolError for an HTTP error
        /// status), not the HTTP status code.
        /// </summary>
        Dictionary<string, object> parseWebException(WebException ex)
        {
            Dictionary<string, object> response = new Dictionary<string, object>();
            response.Add("errorCode", (int)ex.Status);
            response.Add("error", ex.Message);

            return response;
        }

		HttpWebRequest createRequest(string endpoint, string json)
        {
            // Url is read on each call, so changing it affects only later requests.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Url + endpoint);
            // A null proxy sends the request directly, without proxy detection.
            request.Proxy = null;
            request.Method = "POST"; 
            request.Headers["Authorization"] = "Bearer " + m_token;
            request.ContentType = "application/json";
            // The length in bytes of the UTF-8 body, which is written without a byte order mark.
            request.ContentLength = Encoding.UTF8.GetByteCount(json);
            request.Timeout = k_timeout;

            try
            {
                // GetRequestStream opens the connection, so name-resolution and connect failures
                // surface here as a WebException. Closing the writer completes the body before the
                // response is requested.
                StreamWriter writer = new StreamWriter(request.GetRequestStream(), new UTF8Encoding(false));
                writer.Write(json);
                writer.Close();
            }
            catch (WebException ex)
            {
                HDebug.Log("[ServerRESTClient] - Failed to resolve endpoint " + Url + endpoint);
                HDebug.Log("[ServerRESTClient] - " + ex);
                // The caller stored its callback before calling this method, so that callback
                // receives this error before null is returned.
                finish(false, parseWebException(ex));
                return null;
            }
            return request;
        }

		public void StartRace(int series, Action<bool, IDictionary<string, object>> callback)
        {
            var obj = new
            {
                series = series
            };
			send(k_startMatch, obj, callback);
		}

        /// <summary>
        /// Bad arguments throw synchronously, before anything is sent. The GUID goes out in its
        /// default format of 32 hex digits in hyphenated groups.
        /// </summary>
        public void PurchaseBoosts(int playerIndex, Guid storeEntryGuid, Action<bool, IDictionary<string, object>> callback)
        {
            if (playerIndex < 0)
            {
                throw new ArgumentOutOfRangeException("playerIndex", playerIndex, "Must be >= 0");
            }

            if (storeEntryGuid == Guid.Empty)
            {
                throw new ArgumentNullException("storeEntryGuid");
            }

            string guid = storeEntryGuid.ToString();

            var obj = new
            {
                playerIndex = playerIndex,
                storeEntryGuid = guid
            };

            sendAndAwait(k_purchaseBoosts, obj, callback);
        }

		/// <summary>
		/// Both boost arrays must hold exactly two entries. scores, forfeits and socialIDs are not
		/// checked and serialize as JSON null when they are null.
		/// </summary>
		public void EndRace(int seriesIndex, int winnerIndex, object[] boostsEquipped, object[] boostsUsed, object[] scores, object[] forfeits, object[] socialIDs, Action<bool, IDictionary<string, object>> callback)
        {
            if (boostsEquipped == null)
            {
                throw new ArgumentNullException("boostsEquipped");
            }

			if (boostsUsed == null)
			{
				throw new ArgumentNullException("boostsUsed");
			}

            if (boostsEquipped.Length != 2 || boostsUsed.Length != 2)
			{
                throw new ArgumentException(String.Format("Invalid number of boosts to send in EndRace :{0}/{1}", boostsEquipped.Length, boostsUsed.Length));
			}

			var obj = new
			{
				series = seriesIndex,
				winnerIndex = winnerIndex,
                boostsEquipped = boostsEquipped,
                boostsUsed = boostsUsed,
				scores = scores,
				forfeits = forfeits,
				socialIDs = socialIDs
			};
	
            send(k_endMatch, obj, callback);
        }

        /// <summary>
        /// Unlike EndRace, the boost array lengths are not checked here.
        /// </summary>
        public void ForfeitRace(int seriesIndex, int forfeitIndex, object[] boostsEquipped, object[] boostsUsed, Action<bool, IDictionary<string, object>> callback)
        {
            if (boostsEquipped == null)
            {
                throw new ArgumentNullException("boostsEquipped");
            }

            if (boostsUsed == null)
            {
                throw new ArgumentNullException("boostsUsed");
            }

            var obj = new
            {
                series = seriesIndex,
                forfeitIndex = forfeitIndex,
                boostsEquipped = boostsEquipped,
                boostsUsed = boostsUsed
            };

            send(k_forfeitMatch, obj, callback);
        }

        /// <summary>
        /// The body is parsed as a JSON object, an empty body as an empty one; a non-object body
        /// or a parse failure throws to awaitResponse, which reports it as a failure.
        /// </summary>
        void handleResponse(WebResponse result)
        {
            HDebug.Log("[ServerRESTClient] - Got response");

            Stream data = result.GetResponseStream();
            if (data == null)
            {
                throw new Exception("No response stream from web response");
            }

            StreamReader reader = new StreamReader(data);
            string responseData = reader.ReadToEnd();
            reader.Close();

            HDebug.Log("[ServerRESTClient] - " + responseData);

            IDictionary<string, object> response;
            try
            {
                // Values come back as Newtonsoft types: JSON integers as long, and nested objects
                // or arrays as JToken objects.
                response = JsonConvert.DeserializeObject<IDictionary<string, object>>(responseData) ?? new Dictionary<string, object>();
            }
            catch (Exception ex)
            {
                throw new Exception(String.Format("[ServerRESTClient] - Can't decode the response data with exception {0}.", ex));
            }

            HttpStatusCode httpStatusCode;
            try
            {
                HttpWebResponse httpWebResponse = (HttpWebResponse)result;
                httpStatusCode = httpWebResponse.StatusCode;
            }
            catch (WebException ex)
			{
                httpStatusCode = ((HttpWebResponse)ex.Response).StatusCode;
			}

            // Only 200 counts as success; a 201 or 204 response is reported as a failure, together
            // with the parsed body.
            bool success = (int)httpStatusCode == (int)HttpStatusCode.OK;
            if (!success)
            {
                HDebug.Log(String.Format("HTTP response {0}", httpStatusCode));
            }

            finish(success, response);
        }

        /// <summary>
        /// While the callback runs, m_request is normally still set. A new request started from
        /// inside the callback therefore throws.
        /// </summary>
        void finish(bool success, IDictionary<string, object> response)
        {
            Action<bool, IDictionary<string, object>> callback = m_callback;

			HDebug.Log("[ServerRESTClient] - Finishing REST request. success: " + success + " Has callback: " + (callback != null));
            if (!success)
            {
                // These defaults are used only in the log line when the response lacks the
                // matching keys.
                int rCode = 0;
                string rError = string.Empty;

				if (response.ContainsKey("errorCode"))
				{
					// An int from parseWebException, or a long from a JSON body.
					rCode = Convert.ToInt32(response["errorCode"]);
				}

                if (response.ContainsKey("error"))
                {
                    // The cast requires "error" to be a string; a number or object in a JSON body
                    // would throw here.
                    rError = (string)response["error"];
                }

				HDebug.Log("[ServerRESTClient] - Rest request returned error code: '" + rCode + "', with error: '" + rError + "'.");
            }
            if (callback != null)
            {
                callback(success, response);
            }

            m_callback = null;
            m_request = null;
        }
    }
}
