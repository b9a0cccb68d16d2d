// Stand-in for WIF 3.5's Microsoft.IdentityModel.Protocols.WSTrust.RequestSecurityToken: only the members this project calls.
using System.ServiceModel;

namespace Microsoft.IdentityModel.Protocols.WSTrust
{
    /// <summary>
    /// A request for a token: for whom (AppliesTo), which kind (TokenType), and the key material.
    /// </summary>
    public class RequestSecurityToken
    {
        public EndpointAddress AppliesTo { get; set; }

        public string RequestType { get; set; }

        public string TokenType { get; set; }

        public BinaryExchange BinaryExchange { get; set; }

        public string ReplyTo { get; set; }
    }
}
