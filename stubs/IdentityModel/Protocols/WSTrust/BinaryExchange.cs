// Stand-in for WIF 3.5's Microsoft.IdentityModel.Protocols.WSTrust.BinaryExchange: only the members this project calls.
using System;

namespace Microsoft.IdentityModel.Protocols.WSTrust
{
    /// <summary>
    /// Binary data carried by a token request, here the relying party's symmetric key.
    /// </summary>
    public class BinaryExchange
    {
        public BinaryExchange(byte[] binaryData, Uri valueType)
        {
            this.BinaryData = binaryData;
        }

        public byte[] BinaryData { get; private set; }
    }
}
