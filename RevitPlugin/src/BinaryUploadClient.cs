/*
 * Sends uploaded files to a remote RPC service through the shared base client, and stamps each
 * command with this client's protocol version.
 */
namespace RevitPlugin
{
	public class BinaryUploadClient : CalbedexShared.RPC.BaseClient
	{
		protected int _version = 1;
		public BinaryUploadClient(string serviceurl) : base(serviceurl)
		{
		}

		protected CalbedexShared.RPC.BaseClient.CommandBuilder NewCommand(string name)
		{
			return new CalbedexShared.RPC.BaseClient.CommandBuilder(name, _version);
		}
		public void Upload(byte[] fileData, string filename, string slotGuid)
		{
			// The file bytes go as a regular argument, while the name and slot guid go as simple
			// arguments.
			SendCommandXml(NewCommand("Upload")
					.AddArgument("fileData", fileData)
					.AddArgumentSimple("filename", filename)
					.AddArgumentSimple("slotGuid", slotGuid));
		}

	}
}
