/*
 * Resolves the service URLs from an environment name. "peek" and "dev" pick their own sets, and
 * any other value, including null, falls to the default set. A non-empty LocalServer setting then
 * overrides the BIM, user and Box endpoints. FieldAngularClient and Redirection keep their
 * environment values.
 */
namespace RevitPlugin.BuildingExplorer
{
	public class EndPoints
	{
		internal string BIMServiceEndpoint;
		internal string UserServiceEndpoint;
		internal string BoxServiceEndpoint;
		internal string FieldAngularClient;
		internal string Redirection;

		public EndPoints(string environment = null)
		{
			// A null environment matches no case label and takes the default branch.
			switch (environment)
			{
				case "peek":
					BIMServiceEndpoint = "https://legacy.service.example/bimserver/servicestage/CAD.aspx";
					UserServiceEndpoint = "https://id.service.example/service.aspx";
					BoxServiceEndpoint = "https://dev.service.example/build/peek/public/service/EntryPoints/BoxCAD/BoxCADService.aspx";
					FieldAngularClient = "https://dev.service.example/build/peek/public/client/";
					Redirection = "https://dev.service.example/build/trunkdev/public/service/Redirection.aspx";
					break;
				case "dev":
					BIMServiceEndpoint = "https://legacy.service.example/bimserver/service/CAD.aspx";
					UserServiceEndpoint = "https://legacy.service.example/id/service.aspx";
					BoxServiceEndpoint = "https://dev.service.example/build/trunkdev/public/service/EntryPoints/BoxCAD/BoxCADService.aspx";
					FieldAngularClient = "https://dev.service.example/build/trunkdev/public/client/";
					Redirection = "https://dev.service.example/build/trunkdev/public/service/Redirection.aspx";
					break;
				default:
					BIMServiceEndpoint = "https://bim.service.example/servicebuild/CAD.aspx";
					UserServiceEndpoint = "https://id.service.example/service.aspx";
					BoxServiceEndpoint = "https://field.service.example/service/EntryPoints/BoxCAD/BoxCADService.aspx";
					FieldAngularClient = "https://build.service.example/client/";
					Redirection = "http://field.service.example/service/Redirection.aspx";
					break;
			}
			// The LocalServer setting (e.g. http://127.0.0.1:8080/) points the services at a server
			// on this machine instead, such as the service stand-in.
			string local = Settings.Instance?.LocalServer;
			if (!string.IsNullOrEmpty(local))
			{
				BIMServiceEndpoint = new System.Uri(new System.Uri(local), "CAD.aspx").ToString();
				UserServiceEndpoint = new System.Uri(new System.Uri(local), "service.aspx").ToString();
				BoxServiceEndpoint = new System.Uri(new System.Uri(local), "BoxCADService.aspx").ToString();
			}
		}
	}
}
