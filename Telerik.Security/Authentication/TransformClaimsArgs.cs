/*
 * Event data pairing a ClientId string with an IClaimsPrincipal held in Pricipal.
 */
using System;

namespace Telerik.Security.Authentication {
    public class TransformClaimsArgs: EventArgs {

        public String ClientId { get; set; }

        public Microsoft.IdentityModel.Claims.IClaimsPrincipal Pricipal { get; set; }

    }
}
