namespace DG.Resources
{
	public static class Global
	{
		/// <summary>The user-interface languages (culture names) the portal offers.</summary>
		public static readonly string[] AvailableLanguages = { "en-US", "en-GB", "fr-CA", "fr-FR", "es-ES", "es-CL" };
	}
}
