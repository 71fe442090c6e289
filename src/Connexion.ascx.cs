/*
 * Declares a user control's two text boxes and error label as protected fields, with no behavior
 * of its own.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using Defis.Server;

public class Controles_Connexion : UserControl
{
    protected System.Web.UI.WebControls.TextBox login_user;
    protected System.Web.UI.WebControls.TextBox pw_user;
    protected System.Web.UI.WebControls.Label LabelError;
}
