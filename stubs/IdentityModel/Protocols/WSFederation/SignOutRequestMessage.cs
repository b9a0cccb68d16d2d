// Stand-in for WIF 3.5's Microsoft.IdentityModel.Protocols.WSFederation.SignOutRequestMessage: only the members this project calls.
using System;
using System.IO;

namespace Microsoft.IdentityModel.Protocols.WSFederation
{
    /// <summary>
    /// A sign-out request (wa=wsignout1.0), with the URL to return to as "wreply".
    /// </summary>
    public class SignOutRequestMessage : WSFederationMessage
    {
        public SignOutRequestMessage(Uri baseUrl)
            : base(baseUrl, "wsignout1.0")
        {
        }

        public string Reply
        {
            get
            {
                return this.GetParameter("wreply");
            }

            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    this.RemoveParameter("wreply");
                }
                else
                {
                    this.SetParameter("wreply", value);
                }
            }
        }

        public override void Write(TextWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            this.Validate();
            writer.Write(this.WriteQueryString());
        }
    }
}
