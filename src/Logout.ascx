<%@ Control Language="C#" Inherits="Controles_Logout" %>
<asp:LoginStatus ID="LoginStatus" runat="server" LoginText="Connexion" LogoutText="Déconnexion" />
