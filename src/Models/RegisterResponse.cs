/*
 * Holds a registration reply with the same properties as LoginResponse, including the shared
 * Account type, and no logic of its own.
 */
namespace CalreRia.Models
{
    public class RegisterResponse
    {
        public bool success { get; set; }
        public string token { get; set; }
        public string token_type { get; set; }
        public string expires_at { get; set; }
        public Account account { get; set; }
        public string message { get; set; }
        public string error { get; set; }
        public string raw_response { get; set; }
    }
}
