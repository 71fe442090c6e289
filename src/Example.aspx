<%@ Page Language="C#" %>
<%@ Register TagPrefix="defis" TagName="Connexion" Src="~/Connexion.ascx" %>
<%@ Register TagPrefix="defis" TagName="Logout" Src="~/Logout.ascx" %>
<html>
<body>
    <form id="form" runat="server">
        <defis:Connexion ID="Connexion" runat="server" />
        <defis:Logout ID="Logout" runat="server" />
    </form>
</body>
</html>
