/*
 * Event data holding a verification code, a Calback address, client state, the HTTP context and a
 * CancelRedirect flag.
 */
using System;
using System.Web;


namespace Telerik.Security.Authentication {
  using Telerik.Platform.Core;

  public class CallbackRedirectArgs: EventArgs {
    public String VerificationCode { get; set; }

    public Uri Calback { get; set; }

    public String ClientState { get; set; }

    public HttpContext Context { get; set; }

    public Boolean CancelRedirect { get; set; }
  }
}
