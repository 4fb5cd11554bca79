// A code-behind class outside any namespace.
public partial class Contact : System.Web.UI.Page
{
}
