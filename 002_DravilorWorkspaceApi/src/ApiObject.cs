/*
 * Defines the JSON messages exchanged with the API and one shared way to serialize them.
 * Subclasses are plain property bags. ToJsonString writes them using their runtime type, and
 * FromJsonString reads them back with the same options. Names are written in camelCase and matched
 * case-insensitively when read. String and list defaults keep properties that are absent from
 * incoming JSON non-null.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Dravilor.Workspace.Api
{
	public abstract class ApiObject
	{
		/// <summary>
		/// Static and shared by every message, so changing these options changes all requests and
		/// replies at once.
		/// </summary>
		public static JsonSerializerOptions JsonSerializerOptions { get; private set; } = new JsonSerializerOptions()
		{
			PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
			PropertyNameCaseInsensitive = true,
			WriteIndented = true
		};

		public string ToJsonString()
		{
			// Passing the runtime type makes the subclass's properties serialize. The declared
			// base type has none, and using it would produce an empty object.
			return JsonSerializer.Serialize(this, this.GetType(), JsonSerializerOptions);
		}

		public static T FromJsonString<T>(string json)
		{
			// With case-insensitive matching, a reply key written as "token" or "Token" both fill
			// Token.
			return JsonSerializer.Deserialize<T>(json, JsonSerializerOptions);
		}
	}

	public class ApiLoginRequest : ApiObject
	{
		public string User { get; set; } = string.Empty;
		public string Password { get; set; } = string.Empty;
	}

	public class ApiLogin2FA : ApiObject
	{
		public string Nonce { get; set; } = string.Empty;
		public string Code { get; set; } = string.Empty;
	}

	public class ApiLoginToken : ApiObject
	{
		public string Token { get; set; } = string.Empty;
	}

	public class ApiLoginNonce : ApiObject
	{
		public string Nonce { get; set; } = string.Empty;
	}

	public class ApiWorkspaceInfo : ApiObject
	{
		public string ID { get; set; } = string.Empty;
		public string Name { get; set; } = string.Empty;
		public List<string> Groups { get; set; } = new List<string>();
	}

	public class ApiWorkspaceList : ApiObject
	{
		public List<ApiWorkspaceInfo> Workspaces { get; set; } = new List<ApiWorkspaceInfo>();
	}

	public class ApiDirectoryContent : ApiObject
	{
		public string Directory { get; set; } = string.Empty;
		public List<ApiDirectoryFolder> Directories { get; set; } = new List<ApiDirectoryFolder>();
		public List<ApiDirectoryFile> Files { get; set; } = new List<ApiDirectoryFile>();
	}

	public class ApiDirectoryFolder : ApiObject
	{
		public string Name { get; set; } = string.Empty;
	}

	public class ApiDirectoryFile : ApiObject
	{
		public string Name { get; set; } = string.Empty;
		public long Size { get; set; } = 0;
		public long ModifiedUtc { get; set; } = 0;
	}

	public class ApiResource : ApiObject
	{
		/// <summary>
		/// No enum converter is configured, so this is sent as a number: Directory is 0 and File is
		/// 1.
		/// </summary>
		public ApiResourceType Type { get; set; }
		public string Workspace { get; set; } = string.Empty;
		public string URI { get; set; } = string.Empty;
	}

	public class ApiCopyMoveRequest : ApiObject
	{
		/// <summary>
		/// Uses the same numeric encoding as ApiResource.Type. Reordering ApiResourceType would
		/// change what the server receives.
		/// </summary>
		public ApiResourceType Type { get; set; }
		public string Workspace { get; set; } = string.Empty;
		public string SourceURI { get; set; } = string.Empty;
		public string DestinationURI { get; set; } = string.Empty;
	}

	public enum ApiResourceType
	{
		Directory,
		File
	}
}
