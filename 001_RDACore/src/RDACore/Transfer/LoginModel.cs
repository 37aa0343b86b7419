/*
 * Carries login credentials and a login ID, serialized to and from JSON under the names
 * "username", "password" and "loginID".
 */
using System.Text.Json.Serialization;

namespace Siemens.Welrator.Hmi.RDA.RDACore.Transfer
{
    public class LoginModel
    {
        [JsonPropertyName("username")]
        public string UserName { get; set; }

        [JsonPropertyName("password")]
        public string Password { get; set; }

        [JsonPropertyName("loginID")]
        public string LoginID { get; set; }

    }
}
