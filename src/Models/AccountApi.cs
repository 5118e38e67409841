/*
 * Plain data holders for a balance reply and a login reply, both carrying an Account of id and
 * username; none has logic or validation.
 */
namespace CalreRia.Models
{
    public class BalanceResponse
    {
        public bool success { get; set; }
        public Account account { get; set; }
        public int battle_pay { get; set; }
    }

    public class LoginResponse
    {
        public bool success { get; set; }
        public string token { get; set; }
        public string token_type { get; set; }
        /// <summary>
        /// Kept as a string; no date parsing happens here.
        /// </summary>
        public string expires_at { get; set; }
        public Account account { get; set; }
        public string message { get; set; }
        public string error { get; set; }
        public string raw_response { get; set; }
    }

    public class Account
    {
        public int id { get; set; }
        public string username { get; set; }
    }
}
