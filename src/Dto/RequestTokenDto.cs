/*
 * Exposes client-credentials token request fields as read-only properties, each getter returning a
 * constant.
 */
using System.Runtime.CompilerServices;

namespace GlApiIntegration.Dto
{
    public class RequestTokenDto
    {

        public string grant_type => "client_credentials";
        public string Client_Id => "<client-id>";
        public string client_secret => "<client-secret>";
        public string resource => "https://erp-sandbox.example";

    }
}
