<%@ Application Language="C#" %>
<script runat="server">
    // OAuthWrapHttpModule refuses a bad access token (or verification code) by throwing an
    // HttpException(401), and its EndRequest then adds the WRAP challenge (or redirects to the
    // token service). Mono writes the error page of an unhandled exception after EndRequest and
    // clears the response headers first, which drops them; so the 401 is answered here instead.
    void Application_Error(object sender, EventArgs e)
    {
        var error = Server.GetLastError() as HttpException;
        if (error != null && error.GetHttpCode() == 401)
        {
            Server.ClearError();
            Response.StatusCode = 401;
            Response.Write(HttpUtility.HtmlEncode(error.Message));
        }
    }
</script>
