/*
 * JSON shapes exchanged with the fitness server: a balance and on-site flag read by the balance
 * lookup, a status and error pair returned by either call, and the write-off request built from a
 * phone and a sum.
 */
using Newtonsoft.Json;

namespace Get.Plugin.Fitness1C.Models.DTOs
{
    public class Balance
    {
        [JsonProperty("balanсe")]
        public decimal Balane { get; set; }
        [JsonProperty("inClub")]
        public bool InClub { get; set; }
    }

    public class ResponseStatus
    {
        [JsonProperty("Status")]
        public string Status { get; set; }
        [JsonProperty("ErrorMessage")]
        public string ErrorMessage { get; set; }
    }

    public class WriteOffDeposit
    {
        public WriteOffDeposit(string phone, decimal sum)
        {
            Client = phone;
            Sum = sum;
        }

        [JsonProperty("client")]
        public string Client { get; set; }

        [JsonProperty("summ")]
        public decimal Sum { get; set; }
    }
}
