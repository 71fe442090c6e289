/*
 * Declares an empty user control class with no fields or behavior.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

public class Controles_Logout : UserControl
{
}
