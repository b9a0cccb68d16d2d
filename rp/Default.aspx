<%@ Page Language="C#" EnableSessionState="false" %>
<%@ Import Namespace="Microsoft.IdentityModel.Claims" %>
<!DOCTYPE html>
<html>
<head><title>Relying party</title></head>
<body>
<h1>Signed in as <%= HttpUtility.HtmlEncode(User.Identity.Name) %></h1>
<dl>
<% foreach (var identity in ((IClaimsPrincipal)User).Identities) { foreach (var claim in identity.Claims) { %>
<dt><%= HttpUtility.HtmlEncode(claim.ClaimType) %></dt><dd><%= HttpUtility.HtmlEncode(claim.Value) %></dd>
<% } } %>
</dl>
</body>
</html>
