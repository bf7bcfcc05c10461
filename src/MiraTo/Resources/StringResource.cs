using System.Resources;

namespace MiraTo.Resources
{
	/// <summary>
	/// Strings of one embedded resource of this assembly, looked up by name.
	/// </summary>
	public class StringResource
	{
		private readonly ResourceManager manager;

		public StringResource(string resourceName)
		{
			manager = new ResourceManager(resourceName, typeof(StringResource).Assembly);
		}

		public string GetString(string name)
		{
			return manager.GetString(name);
		}
	}
}
