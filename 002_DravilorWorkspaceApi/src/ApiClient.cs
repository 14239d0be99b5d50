/*
 * Wraps a remote workspace HTTP API covering login (with an optional second factor), token checks,
 * workspace listing and file and directory operations. Each call builds its own HttpClient. Most
 * calls send a JSON body built from an ApiObject by getPostContent, and JSON replies are read back
 * through getResponseObject. The shared state is BaseUrl, fixed by the constructor, and Token,
 * which Login, Login2FA or SetToken fill and later calls send as the X-Token header, so a token
 * must exist before the other calls can succeed. Non-200 statuses come back as false or null, and
 * only CheckAuth also turns thrown exceptions into false.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Dravilor.Workspace.Api
{
	public class ApiClient
	{
		/// <summary>
		/// Always ends with "/Api/", so each method appends a bare endpoint name such as "Login".
		/// </summary>
		public string BaseUrl { get; private set; }
		/// <summary>
		/// Starts empty and is sent by every call except Login and Login2FA.
		/// </summary>
		public string Token { get; private set; } = string.Empty;

		/// <summary>
		/// host must not be null, because StartsWith would throw on it.
		/// </summary>
		public ApiClient(string host)
		{
			if (host.StartsWith("http"))
			{
				BaseUrl = host.TrimEnd('/') + "/Api/";
			}
			else
			{
				BaseUrl = "https://" + host + "/Api/";
			}
		}

		/// <summary>
		/// Lets a previously obtained token be reused without logging in again, and CheckAuth can
		/// then confirm it is still accepted.
		/// </summary>
		public void SetToken(string token)
		{
			Token = token;
		}

		/// <summary>
		/// Returns "OK" and stores the token on 200. On 206 it returns the server's nonce without
		/// setting a token, and the caller passes that nonce to Login2FA. Any other status gives
		/// null, so callers must tell "OK" apart from a nonce.
		/// </summary>
		public virtual async Task<string> Login(string user, string password)
		{
			using HttpClient http = new HttpClient();

			ApiLoginRequest request = new ApiLoginRequest() { User = user, Password = password };
			// No token header is added because no token exists yet at this step.
			ByteArrayContent postContent = getPostContent(request, false);

			HttpResponseMessage response = await http.PostAsync(BaseUrl + "Login", postContent);
			if (response.StatusCode == HttpStatusCode.OK) // Login OK
			{
				ApiLoginToken token = await getResponseObject<ApiLoginToken>(response);
				Token = token.Token;
				return "OK";
			}
			else if (response.StatusCode == HttpStatusCode.PartialContent) // Two Factors enabled
			{
				ApiLoginNonce nonce = await getResponseObject<ApiLoginNonce>(response);
				return nonce.Nonce;
			}

			return null;
		}

		/// <summary>
		/// Second login step: the nonce from Login plus the user's code. Only a 200 stores the
		/// token.
		/// </summary>
		public virtual async Task<bool> Login2FA(string nonce, string code)
		{
			using HttpClient http = new HttpClient();

			ApiLogin2FA request = new ApiLogin2FA() { Nonce = nonce, Code = code };
			ByteArrayContent postContent = getPostContent(request, false);

			HttpResponseMessage response = await http.PostAsync(BaseUrl + "Login2FA", postContent);
			if (response.StatusCode == HttpStatusCode.OK)
			{
				ApiLoginToken token = await getResponseObject<ApiLoginToken>(response);
				Token = token.Token;
				return true;
			}

			return false;
		}

		/// <summary>
		/// Any failure, including a network exception, yields false, so true means only that the
		/// server answered 200 to the current token.
		/// </summary>
		public virtual async Task<bool> CheckAuth()
		{
			try
			{
				using HttpClient http = new HttpClient();
				// Here the token goes on the request headers, while getPostContent puts it on the
				// content headers.
				http.DefaultRequestHeaders.Add("X-Token", Token);

				var resp = await http.GetAsync(BaseUrl + "CheckAuth");
				if (resp.StatusCode == HttpStatusCode.OK)
					return true;

				return false;
			}
			catch
			{
				return false;
			}
		}

		public virtual async Task<ApiWorkspaceList?> GetWorkspaces()
		{
			using HttpClient http = new HttpClient();
			http.DefaultRequestHeaders.Add("X-Token", Token);

			var resp = await http.GetAsync(BaseUrl + "Workspaces");
			if (resp.StatusCode == HttpStatusCode.OK)
				return await getResponseObject<ApiWorkspaceList>(resp);

			return null;
		}

		/// <summary>
		/// Shares the Content endpoint with GetFileContent, and the server tells them apart only by
		/// the Type field.
		/// </summary>
		public virtual async Task<ApiDirectoryContent?> GetDirectoryContent(string workspaceID, string uri)
		{
			using HttpClient http = new HttpClient();

			ApiResource request = new ApiResource() { Workspace = workspaceID, URI = uri, Type = ApiResourceType.Directory };
			ByteArrayContent postContent = getPostContent(request, true);

			HttpResponseMessage response = await http.PostAsync(BaseUrl + "Content", postContent);
			if (response.StatusCode == HttpStatusCode.OK)
				return await getResponseObject<ApiDirectoryContent>(response);

			return null;
		}

		public virtual async Task<bool> GetFileContent(string workspaceID, string uri, System.IO.Stream targetStream)
		{
			using HttpClient http = new HttpClient();

			ApiResource request = new ApiResource() { Workspace = workspaceID, URI = uri, Type = ApiResourceType.File };
			ByteArrayContent postContent = getPostContent(request, true);

			HttpResponseMessage response = await http.PostAsync(BaseUrl + "Content", postContent);
			if (response.StatusCode == HttpStatusCode.OK)
			{
				// The caller owns targetStream. It is neither rewound nor disposed, so it is left
				// positioned after the written bytes.
				await response.Content.CopyToAsync(targetStream);
				targetStream.Flush();

				return true;
			}

			return false;
		}

		/// <summary>
		/// This and the following Delete, Create, Move and Copy methods differ only in endpoint and
		/// Type. Success means exactly a 200 status.
		/// </summary>
		public virtual async Task<bool> DeleteDirectory(string workspaceID, string uri)
		{
			using HttpClient http = new HttpClient();

			ApiResource request = new ApiResource() { Workspace = workspaceID, URI = uri, Type = ApiResourceType.Directory };
			ByteArrayContent postContent = getPostContent(request, true);

			var resp = await http.PostAsync(BaseUrl + "Delete", postContent);
			return resp.StatusCode == HttpStatusCode.OK;
		}

		public virtual async Task<bool> DeleteFile(string workspaceID, string uri)
		{
			using HttpClient http = new HttpClient();

			ApiResource request = new ApiResource() { Workspace = workspaceID, URI = uri, Type = ApiResourceType.File };
			ByteArrayContent postContent = getPostContent(request, true);

			var resp = await http.PostAsync(BaseUrl + "Delete", postContent);
			return resp.StatusCode == HttpStatusCode.OK;
		}

		public virtual async Task<bool> CreateDirectory(string workspaceID, string uri)
		{
			using HttpClient http = new HttpClient();

			ApiResource request = new ApiResource() { Workspace = workspaceID, URI = uri, Type = ApiResourceType.Directory };
			ByteArrayContent postContent = getPostContent(request, true);

			var resp = await http.PostAsync(BaseUrl + "Create", postContent);
			return resp.StatusCode == HttpStatusCode.OK;
		}

		/// <summary>
		/// Marked Obsolete, so any caller gets a compiler warning.
		/// </summary>
		[Obsolete]
		public virtual async Task<bool> CreateFile(string workspaceID, string uri)
		{
			using HttpClient http = new HttpClient();

			ApiResource request = new ApiResource() { Workspace = workspaceID, URI = uri, Type = ApiResourceType.File };
			ByteArrayContent postContent = getPostContent(request, true);

			var resp = await http.PostAsync(BaseUrl + "Create", postContent);
			return resp.StatusCode == HttpStatusCode.OK;
		}

		public virtual async Task<bool> MoveDirectory(string workspaceID, string sourceUri, string destinationUri)
		{
			using HttpClient http = new HttpClient();

			ApiCopyMoveRequest request = new ApiCopyMoveRequest() { Workspace = workspaceID, SourceURI = sourceUri, DestinationURI = destinationUri, Type = ApiResourceType.Directory };
			ByteArrayContent postContent = getPostContent(request, true);

			var resp = await http.PostAsync(BaseUrl + "Move", postContent);
			return resp.StatusCode == HttpStatusCode.OK;
		}

		public virtual async Task<bool> MoveFile(string workspaceID, string sourceUri, string destinationUri)
		{
			using HttpClient http = new HttpClient();

			ApiCopyMoveRequest request = new ApiCopyMoveRequest() { Workspace = workspaceID, SourceURI = sourceUri, DestinationURI = destinationUri, Type = ApiResourceType.File };
			ByteArrayContent postContent = getPostContent(request, true);

			var resp = await http.PostAsync(BaseUrl + "Move", postContent);
			return resp.StatusCode == HttpStatusCode.OK;
		}
		
		public virtual async Task<bool> CopyDirectory(string workspaceID, string sourceUri, string destinationUri)
		{
			using HttpClient http = new HttpClient();

			ApiCopyMoveRequest request = new ApiCopyMoveRequest() { Workspace = workspaceID, SourceURI = sourceUri, DestinationURI = destinationUri, Type = ApiResourceType.Directory };
			ByteArrayContent postContent = getPostContent(request, true);

			var resp = await http.PostAsync(BaseUrl + "Copy", postContent);
			return resp.StatusCode == HttpStatusCode.OK;
		}

		public virtual async Task<bool> CopyFile(string workspaceID, string sourceUri, string destinationUri)
		{
			using HttpClient http = new HttpClient();

			ApiCopyMoveRequest request = new ApiCopyMoveRequest() { Workspace = workspaceID, SourceURI = sourceUri, DestinationURI = destinationUri, Type = ApiResourceType.File };
			ByteArrayContent postContent = getPostContent(request, true);

			var resp = await http.PostAsync(BaseUrl + "Copy", postContent);
			return resp.StatusCode == HttpStatusCode.OK;
		}

		/// <summary>
		/// The body is the raw stream rather than JSON, so workspace, URI and token all travel as
		/// request headers, and a null uri becomes an empty header value.
		/// </summary>
		public virtual async Task<bool> UploadFile(string workspaceID, string uri, System.IO.Stream file, Action<long, long>? progress = null)
		{
			using HttpClient http = new HttpClient();
			http.DefaultRequestHeaders.Add("X-Token", Token);
			http.DefaultRequestHeaders.Add("X-Workspace-ID", workspaceID);
			http.DefaultRequestHeaders.Add("X-Resource-URI", uri ?? string.Empty);

			// Rewinding must happen before ProgressStreamContent is built, because its constructor
			// measures Length minus Position. A non-seekable stream is sent from wherever it
			// currently is.
			if (file.CanSeek)
				file.Position = 0;

			using ProgressStreamContent content = new ProgressStreamContent(file, progress);
			var resp = await http.PostAsync(BaseUrl + "Upload", content);

			return resp.StatusCode == HttpStatusCode.OK;
		}

		/// <summary>
		/// Streams the upload in fixed chunks and reports progress after each write.
		/// </summary>
		private class ProgressStreamContent : HttpContent
		{
			/// <summary>
			/// Chunk size used when no bufferSize is given.
			/// </summary>
			private const int DefaultBufferSize = 81920;
			private readonly System.IO.Stream _source;
			private readonly int _bufferSize;
			private readonly Action<long, long>? _progress;
			private readonly long _length;

			public ProgressStreamContent(System.IO.Stream source, Action<long, long>? progress, int bufferSize = DefaultBufferSize)
			{
				if (source == null) throw new ArgumentNullException(nameof(source));

				_source = source;
				_bufferSize = bufferSize;
				_progress = progress;

				// try to get a safe length. 
				if (source.CanSeek)
					_length = source.Length - source.Position; // remaining bytes to send
				else
					_length = -1; // unknown
			}

			/// <summary>
			/// Returning true lets HttpClient send a Content-Length header. False leaves the length
			/// unknown, and the body is then sent without a declared length.
			/// </summary>
			protected override bool TryComputeLength(out long length)
			{
				if (_length >= 0)
				{
					length = _length;
					return true;
				}
				length = 0;
				return false;
			}

			/// <summary>
			/// Tracing a 200000-byte source with an 81920-byte buffer gives progress (81920,
			/// 200000), (163840, 200000) and (200000, 200000). A non-seekable source reports -1 as
			/// the total each time.
			/// </summary>
			protected override async Task SerializeToStreamAsync(System.IO.Stream target, System.Net.TransportContext? context)
			{
				byte[] buffer = new byte[_bufferSize];
				long totalRead = 0L;
				int read;
				while ((read = await _source.ReadAsync(buffer, 0, buffer.Length)) > 0)
				{
					await target.WriteAsync(buffer, 0, read);
					totalRead += read;
					_progress?.Invoke(totalRead, _length);
				}
			}
		}

		/// <summary>
		/// Serializes obj to UTF-8 JSON with an explicit charset. When addTokenHeader is true, the
		/// token is put on the content headers so the server receives it with the request.
		/// </summary>
		private ByteArrayContent getPostContent<T>(T obj, bool addTokenHeader = true) where T : ApiObject
		{
			var byteContent = new ByteArrayContent(Encoding.UTF8.GetBytes(obj.ToJsonString()));
			byteContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
			byteContent.Headers.ContentType.CharSet = "utf-8";

			if (addTokenHeader)
				byteContent.Headers.Add("X-Token", Token);

			return byteContent;
		}

		/// <summary>
		/// Decodes the body as UTF-8 whatever charset the response declares, then deserializes with
		/// the shared options.
		/// </summary>
		private async Task<T> getResponseObject<T>(HttpResponseMessage httpResponse) where T : ApiObject
		{
			var responseBytes = await httpResponse.Content.ReadAsByteArrayAsync();
			return ApiObject.FromJsonString<T>(Encoding.UTF8.GetString(responseBytes));
		}
	}
}
