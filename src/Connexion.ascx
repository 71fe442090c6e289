<%@ Control Language="C#" Inherits="Controles_Connexion" %>
<asp:TextBox ID="login_user" runat="server" />
<asp:TextBox ID="pw_user" runat="server" TextMode="Password" />
<asp:Label ID="LabelError" runat="server" />
