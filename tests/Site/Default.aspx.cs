/*
 * Page code-behind whose Greeting returns the Helper library's greeting.
 */
namespace Site
{
	public partial class Default : System.Web.UI.Page
	{
		public string Greeting()
		{
			return Helper.Greeter.Hello("Default");
		}
	}
}
