// Stand-in for the club's 1C:Fitness HTTP service: guests' balances in memory, getbalance and debitsumm behind Basic authorization.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Fitness1C
{
    public sealed class Guest
    {
        public string Phone { get; set; }

        public decimal Balance { get; set; }

        public bool InClub { get; set; }
    }

    public sealed class Fitness1CServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, Guest> _guests;
        private readonly string _authorization;

        public Fitness1CServer(string prefix, string user, string password, IEnumerable<Guest> guests)
        {
            _guests = guests.ToDictionary(g => g.Phone);
            _authorization = "Basic " + Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(user + ":" + password));
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            Task.Run(() => Listen());
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }

                using (var response = context.Response)
                {
                    var request = context.Request;
                    JObject answer;
                    if (request.Headers["Authorization"] != _authorization)
                    {
                        response.StatusCode = 401;
                        answer = Error("Неверный логин или пароль");
                    }
                    else if (request.HttpMethod == "GET" && request.Url.AbsolutePath == "/fitness/hs/api_iiko/getbalance")
                    {
                        answer = GetBalance(request.QueryString["client"]);
                    }
                    else if (request.HttpMethod == "POST" && request.Url.AbsolutePath == "/fitness/hs/api_iiko/debitsumm")
                    {
                        using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                        {
                            var writeOff = JObject.Parse(reader.ReadToEnd());
                            answer = DebitSumm((string)writeOff["client"], (decimal)writeOff["summ"]);
                        }
                    }
                    else
                    {
                        response.StatusCode = 404;
                        answer = Error("Нет такого метода");
                    }

                    var body = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
                    response.ContentType = "application/json; charset=utf-8";
                    response.OutputStream.Write(body, 0, body.Length);
                }
            }
        }

        private JObject GetBalance(string phone)
        {
            if (phone == null || !_guests.TryGetValue(phone, out var guest))
            {
                return Error($"Клиент с телефоном {phone} не найден");
            }

            return new JObject { ["balan\u0441e"] = guest.Balance, ["inClub"] = guest.InClub };
        }

        private JObject DebitSumm(string phone, decimal sum)
        {
            if (phone == null || !_guests.TryGetValue(phone, out var guest))
            {
                return Error($"Клиент с телефоном {phone} не найден");
            }

            if (sum > guest.Balance)
            {
                return Error($"Недостаточно средств на депозите: {guest.Balance}");
            }

            guest.Balance -= sum;
            return new JObject { ["Status"] = "OK" };
        }

        private static JObject Error(string message)
        {
            return new JObject { ["Status"] = "Error", ["ErrorMessage"] = message };
        }
    }
}
