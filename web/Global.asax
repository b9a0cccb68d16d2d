<%@ Application Language="C#" %>
<script runat="server">
    void Application_Start(object sender, EventArgs e)
    {
        Telerik.Security.Authentication.ClaimsManager.RegisterSecurityTokenService();
        Telerik.Security.Authentication.ClaimsManager.RegisterIdentityProviders();
    }
</script>
