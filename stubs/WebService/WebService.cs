// Stand-in for the game's web service, which is not rebuilt here: an HTTP server on 127.0.0.1
// answering the four routes the race server posts to (startmatch, endmatch, forfeitmatch,
// purchaseboosts), checking the Bearer token and printing what each request reported.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace QuaroLia.Stubs
{
    public class WebService
    {
        private const string k_routes = "/service/api/game/";

        /// <summary>
        /// The boost the store sells: the one `serve` gives each player.
        /// </summary>
        public const string k_boostId = "5c0ffee0-b005-4000-8000-000000000001";
        public const string k_singleBoost = "a1000000-0000-4000-8000-000000000001";
        public const string k_boostPack = "a1000000-0000-4000-8000-000000000003";

        private class StoreEntry
        {
            public string BoostId;
            public int Amount;
            public int Price;
        }

        /// <summary>
        /// The store, by storeEntryGuid; prices are in hard currency.
        /// </summary>
        private static readonly Dictionary<Guid, StoreEntry> s_store = new Dictionary<Guid, StoreEntry>
        {
            { new Guid(k_singleBoost), new StoreEntry { BoostId = k_boostId, Amount = 1, Price = 10 } },
            { new Guid(k_boostPack), new StoreEntry { BoostId = k_boostId, Amount = 3, Price = 25 } },
        };

        private readonly HttpListener m_listener = new HttpListener();
        private readonly string m_token;
        private readonly object m_lock = new object();
        /// <summary>
        /// Hard currency by player index; a player without an entry has paid nothing.
        /// </summary>
        private readonly Dictionary<int, int> m_balances = new Dictionary<int, int>();
        private readonly List<KeyValuePair<string, string>> m_requests = new List<KeyValuePair<string, string>>();

        public WebService(int port, string token)
        {
            m_token = token;
            m_listener.Prefixes.Add("http://127.0.0.1:" + port + k_routes);
        }

        public void Start()
        {
            m_listener.Start();
            new Thread(serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            m_listener.Close();
        }

        /// <summary>
        /// Billing, for tests only: gives the player hard currency to buy boosts with.
        /// </summary>
        public void SetBalance(int playerIndex, int hardCurrency)
        {
            lock (m_lock)
            {
                m_balances[playerIndex] = hardCurrency;
            }
        }

        /// <summary>
        /// The bodies of the requests answered so far on route, oldest first.
        /// </summary>
        public string[] Requests(string route)
        {
            lock (m_lock)
            {
                return m_requests.Where(r => r.Key == route).Select(r => r.Value).ToArray();
            }
        }

        private void serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = m_listener.GetContext();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }
                answer(context);
            }
        }

        private void answer(HttpListenerContext context)
        {
            string route = context.Request.Url.AbsolutePath.Substring(k_routes.Length);
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            Console.WriteLine("[web service] {0} {1}", route, body);

            int status = 200;
            string reply = "{}";
            if (context.Request.Headers["Authorization"] != "Bearer " + m_token)
            {
                status = 401;
                reply = "{\"error\":\"bad token\"}";
            }
            else if (route == "purchaseboosts")
            {
                status = purchase(body, out reply);
            }
            else if (route != "startmatch" && route != "endmatch" && route != "forfeitmatch")
            {
                status = 404;
                reply = "{\"error\":\"no such route\"}";
            }
            Console.WriteLine("[web service] -> {0} {1}", status, reply);

            byte[] bytes = Encoding.UTF8.GetBytes(reply);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();

            // Recorded once answered, so a caller that sees it knows the reply went out.
            lock (m_lock)
            {
                m_requests.Add(new KeyValuePair<string, string>(route, body));
            }
        }

        /// <summary>
        /// Sells the store entry if the player's balance covers it, else answers 402 (unpaid).
        /// </summary>
        private int purchase(string body, out string reply)
        {
            JsonElement request = JsonDocument.Parse(body).RootElement;
            int playerIndex = request.GetProperty("playerIndex").GetInt32();
            StoreEntry entry;
            if (!s_store.TryGetValue(new Guid(request.GetProperty("storeEntryGuid").GetString()), out entry))
            {
                reply = "{\"error\":\"no such store entry\"}";
                return 404;
            }
            lock (m_lock)
            {
                int balance;
                if (!m_balances.TryGetValue(playerIndex, out balance) || balance < entry.Price)
                {
                    reply = "{\"error\":\"unpaid\"}";
                    return 402;
                }
                m_balances[playerIndex] = balance - entry.Price;
                reply = JsonSerializer.Serialize(new { boostId = entry.BoostId, amount = entry.Amount, hardCurrency = balance - entry.Price });
                return 200;
            }
        }

        /// <summary>
        /// Arguments: [port (8080)] [token (dev-token)]. Serves until stopped with Ctrl+C.
        /// </summary>
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            string token = args.Length > 1 ? args[1] : "dev-token";
            new WebService(port, token).Start();
            Console.WriteLine("[web service] listening on http://127.0.0.1:{0}{1}, token {2}", port, k_routes, token);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
