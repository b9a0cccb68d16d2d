<%@ Application Language="C#" %>
<script runat="server">
    void Application_Start(object sender, EventArgs e)
    {
        // Mono reads the forms settings (FormsAuthentication.Timeout) only once this has run.
        System.Web.Security.FormsAuthentication.Initialize();
        Telerik.Security.Authentication.ClaimsManager.RegisterSecurityTokenService();
        Telerik.Security.Authentication.ClaimsManager.RegisterIdentityProviders();
    }
</script>
