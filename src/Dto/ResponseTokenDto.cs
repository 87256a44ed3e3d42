/*
 * Receives the token endpoint's JSON; every field, expiry values included, stays a string, and
 * Program reads only access_token.
 */
namespace GlApiIntegration.Dto
{
    public class ResponseTokenDto
    {
        public string token_type { get; set; }
        public string expires_in { get; set; }
        public string ext_expires_in { get; set; }
        public string expires_on { get; set; }
        public string not_before { get; set; }
        public string resource { get; set; }
        public string access_token { get; set; }
    }
}
