/*
 * Calls the fitness server over HTTP with Basic authentication, either to look up a balance by
 * phone or to write off a deposit sum. Both calls go through ApiRequest, which blocks until the
 * reply arrives, logs the request and the reply, and reports any non-200 status as an error string
 * instead of throwing. In the returned tuples, a non-null error string means an HTTP failure,
 * while a refusal from the server arrives as a parsed ResponseStatus.
 */
using System;
using System.Net.Http;
using System.Text;
using Get.Plugin.Fitness1C.Models.DTOs;
using Resto.Front.Api;
using Newtonsoft.Json;
using System.Net;
using System.Linq;

namespace Get.Plugin.Fitness1C.Models
{
    public class FitnessApiClient
    {
        /// <summary>
        /// Fitness API server endpoint.
        /// </summary>
        private readonly string _endpoint = Properties.Settings.Default.BaseURL;

        /// <summary>
        /// API Username.
        /// </summary>
        private readonly string _username = Properties.Settings.Default.BasicAuthUser;

        /// <summary>
        /// API Password.
        /// </summary>
        private readonly string _password = Properties.Settings.Default.BasicAuthPass;

        private string GetBasicAuth()
        {
            // Encodes user:password as ISO-8859-1 and then Base64; for example, user a and
            // password b give "Basic YTpi".
            return "Basic " + Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(_username + ":" + _password));
        }

        private (string response, bool isError) ApiRequest(string additionalUrl, object body = null)
        {
            // Only the body decides the verb: a non-null body is sent as a POST with indented
            // JSON, and null means GET.
            var method = body != null ? "POST" : "GET";
            string response = string.Empty;
            bool isError = false;

            using (var client = new HttpClient())
            {
                using (var req = new HttpRequestMessage(new HttpMethod(method), _endpoint + additionalUrl))
                {
                    req.Headers.Add("Authorization", GetBasicAuth());

                    string bodyString = string.Empty;

                    if (method == "POST")
                    {
                        string bodyJson = JsonConvert.SerializeObject(body, Formatting.Indented, new JsonSerializerSettings
                            {
                                ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                            });
                        StringContent content = new StringContent(bodyJson, Encoding.UTF8, "application/json");
                        req.Content = content;

                        bodyString = "\n" + bodyJson;
                    }

                    PluginContext.Log.Info($"Request to 1С - {method}: {_endpoint}{additionalUrl}{bodyString}");
                    // Blocking on Result makes the caller wait for the whole reply, and a network
                    // failure is thrown here as an AggregateException rather than reported through
                    // isError.
                    var responseMessage = client.SendAsync(req, HttpCompletionOption.ResponseContentRead).Result;
                    response = responseMessage.Content.ReadAsStringAsync().Result;
                    PluginContext.Log.Info($"Response from 1С:\n{response}");

                    // Only 200 counts as success; for example, a 401 reply gives isError with the
                    // text "401 (Unauthorized)" followed by the body.
                    if (responseMessage.StatusCode != HttpStatusCode.OK)
                    {
                        isError = true;
                        response = $"{(int)responseMessage.StatusCode} ({responseMessage.ReasonPhrase})\n{response}";
                    }
                }
            }

            return (response, isError);
        }
        
        public (Balance balance, ResponseStatus respSt, string error) GetBalance(string phone)
        {
            // Only the plus sign is percent-encoded, so "+7…" is not read as a space in the query
            // string.
            phone = phone.Replace("+", "%2B");
            var response = ApiRequest($"/fitness/hs/api_iiko/getbalance?client={phone}");

            if (!response.isError)
            {
                ResponseStatus respSt = null;
                Balance balance = null;
                // A 200 reply that contains the quoted key ErrorMessage is parsed as a status, and
                // any other 200 reply is parsed as a balance, so exactly one of the first two
                // items is set.
                if (response.response.Contains("\"ErrorMessage\""))
                {
                    respSt = JsonConvert.DeserializeObject<ResponseStatus>(response.response);
                }
                else
                {
                    balance = JsonConvert.DeserializeObject<Balance>(response.response);
                }
                return (balance, respSt, null);
            }
            else
            {
                return (null, null, response.response);
            }   
        }

        public (ResponseStatus respSt, string error) WriteOff(WriteOffDeposit writeOffDeposit)
        {
            var response = ApiRequest("/fitness/hs/api_iiko/debitsumm", writeOffDeposit);
            if (!response.isError)
            {
                // Every 200 reply is parsed as a status, so the caller must still check its Status
                // field for a refusal.
                return (JsonConvert.DeserializeObject<ResponseStatus>(response.response), null);
            }
            else
            {
                return (null, response.response);
            }
        }
    }
}
