namespace Helper
{
	// A library of the project's own, which the site finds in its bin folder.
	public static class Greeter
	{
		public static string Hello(string name)
		{
			return "Hello from " + name;
		}
	}
}
