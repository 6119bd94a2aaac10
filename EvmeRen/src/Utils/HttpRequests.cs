/*
 * HTTP helpers for the app's API and camera requests. UrlBuilder subclasses build URLs with a
 * fluent chain whose scheme and host are applied at Build time. Static GetAsync, PostAsync and
 * PutAsync send through one shared HttpClient, using a hand-made Basic authorization header when
 * credentials are passed. GetAsync2 and PostAsync2 use WebRequest with a NetworkCredential instead
 * and turn protocol errors into status-only responses. ParseJsonResponse reads a body with
 * DataContractJsonSerializer, and TryGetStatusCode pulls a status code out of a WebException.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace EvmeRen.Utils
{
	public class HttpRequests
	{
		/// <summary>
		/// One client is shared by all static calls. Its timeout is infinite, so a request waits
		/// until the server or the network ends it; Extensions.Timeout can bound the wait.
		/// </summary>
		private static HttpClient UniHttpClient = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
		protected static Logger LOGGER = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Subclasses supply the scheme, host and any fixed parameters in SetDefaultValues, which
		/// runs inside Build. So those defaults overwrite keys of the same name set earlier in the
		/// chain.
		/// </summary>
		public abstract class UrlBuilder
		{
			protected UriBuilder builder;
			protected System.Collections.Specialized.NameValueCollection query;
			protected string singleQuery;

			public UrlBuilder()
			{
				builder = new UriBuilder();
				// Parsing an empty query gives an empty collection whose ToString produces
				// URL-encoded key=value pairs.
				query = HttpUtility.ParseQueryString(builder.Query);
				singleQuery = "";
			}

			public UrlBuilder Path(string path)
			{
				builder.Path = path;
				return this;
			}

			public UrlBuilder AppendParameter(string key, string value)
			{
				query[key] = value;
				return this;
			}

			public UrlBuilder AppendParameterIf(bool condition, string key, string value)
			{
				if (condition)
				{
					query[key] = value;
				}
				return this;
			}

			public UrlBuilder AppendAllParameter(Dictionary<string, string> parameters)
			{
				foreach (var pair in parameters)
				{
					query[pair.Key] = pair.Value;
				}
				return this;
			}

			/// <summary>
			/// Values here are added raw, without encoding, and joined by the connector: "a" and
			/// then "b" with "/" give "a/b".
			/// </summary>
			public UrlBuilder AppendParameterSingle(string value, string connector="&")
			{
				if (singleQuery.Length == 0)
				{
					singleQuery += value;
				} else
				{
					singleQuery = $"{ singleQuery }{ connector }{ value }";
				}
				return this;
			}

			/// <summary>
			/// Encoded keyed parameters come first, then the raw single values, so query {x=1} with
			/// single value "a" builds "…?x=1&amp;a". With no keyed parameters the result is just
			/// "…?a".
			/// </summary>
			public string Build(string connector = "&")
			{
				SetDefaultValues();

				builder.Query = query.ToString();
				// This branch is taken only when no keyed parameter was set, so the single values
				// become the whole query.
				if (builder.Query.Length == 0 && singleQuery.Length != 0)
				{
					builder.Query = singleQuery;
				} 
				else if (singleQuery.Length != 0)
				{
					builder.Query = $"{ query }{ connector }{ singleQuery }";
				}
				return builder.ToString();
			}

			protected abstract void SetDefaultValues();
		}

		public class CameraUrlBuilder : UrlBuilder {
			string ip;

			public CameraUrlBuilder(string ip) : base()
			{
				this.ip = ip;
			}

			protected override void SetDefaultValues()
			{
				builder.Scheme = "http";
				builder.Host = ip;
			}
		}

		/// <summary>
		/// Sends with no authorization header.
		/// </summary>
		public static async Task<HttpResponseMessage> GetAsync(string url)
		{
			return await UniHttpClient.GetAsync(url);
		}

		public static async Task<HttpResponseMessage> GetAsync(Uri uri, string user, string password)
		{
			var message = new HttpRequestMessage
			{
				Method = HttpMethod.Get,
				RequestUri = uri,
			};
			// Basic credentials are "user:password" in ASCII, encoded as Base64 and sent on this
			// first request without waiting for a challenge.
			message.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", 
				Convert.ToBase64String(Encoding.ASCII.GetBytes($"{user}:{password}")));
			return await UniHttpClient.SendAsync(message);
		}

		/// <summary>
		/// Uses WebRequest with a NetworkCredential, so the credentials are sent in answer to the
		/// server's authentication challenge. The body is always wrapped as UTF-8 text/html
		/// content, whatever type the server sent.
		/// </summary>
		public static async Task<HttpResponseMessage> GetAsync2(Uri uri, string user, string password)
		{
			var request = WebRequest.Create(uri);
			request.Credentials = new NetworkCredential(user, password);
			try
			{
				var response = await request.GetResponseAsync() as HttpWebResponse;

				var res = new HttpResponseMessage(response.StatusCode);

				using (var sr = new System.IO.StreamReader(response.GetResponseStream()))
				{
					var html = sr.ReadToEnd();
					res.Content = new StringContent(html, Encoding.UTF8, "text/html");
				}
				return res;
			}
			catch (WebException ex)
			{
				// An HTTP error status comes back as a response with no body rather than as an
				// exception. Other WebException kinds are rethrown.
				if (ex.Status == WebExceptionStatus.ProtocolError)
				{
					using (var response = ex.Response as HttpWebResponse)
					{
						return new HttpResponseMessage(response.StatusCode);
					}
				}

				throw;
			}
			catch (Exception ex)
			{
				// Failures that are not WebExceptions are logged and then rethrown.
				LOGGER.Error(ex, "GetAsync2 : catch exception ");
				throw;
			}

		}

		public static Task<HttpResponseMessage> PostAsync(Uri uri, HttpContent content, string user, string password)
		{
			return SendAsync(HttpMethod.Post, uri, content, user, password);
		}

		public static Task<HttpResponseMessage> PutAsync(Uri uri, HttpContent content, string user, string password)
		{
			return SendAsync(HttpMethod.Put, uri, content, user, password);
		}

		private static async Task<HttpResponseMessage> SendAsync(HttpMethod method, Uri uri, HttpContent content, string user, string password)
		{
			var message = new HttpRequestMessage
			{
				Method = method,
				RequestUri = uri,			
			};
			message.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic",
				Convert.ToBase64String(Encoding.ASCII.GetBytes($"{user}:{password}")));
			
			// The content object is attached to the message, and the message is not disposed here.
			message.Content = content;
			return await UniHttpClient.SendAsync(message);

		}

		public static async Task<HttpResponseMessage> PostAsync2(Uri uri, string contentType, Dictionary<string, string> headers, byte[] data, 
			string user, string password)
		{
			var request = WebRequest.Create(uri);
			request.Credentials = new NetworkCredential(user, password);
			request.Method = "POST";
			request.ContentType = contentType;
			foreach(var pair in headers)
			{
				request.Headers[pair.Key] = pair.Value;
			}
			// The length is set before the request stream is opened, and exactly data.Length bytes
			// are written.
			request.ContentLength = data.Length;
			try
			{
				using (var stream = request.GetRequestStream())
				{
					stream.Write(data, 0, data.Length);
					stream.Close();
				}
				var response = await request.GetResponseAsync() as HttpWebResponse;

				var res = new HttpResponseMessage(response.StatusCode);

				using (var sr = new System.IO.StreamReader(response.GetResponseStream()))
				{
					var html = sr.ReadToEnd();
					res.Content = new StringContent(html, Encoding.UTF8, "text/html");
				}
				return res;
			}
			catch (WebException ex)
			{
				if (ex.Status == WebExceptionStatus.ProtocolError)
				{
					using (var response = ex.Response as HttpWebResponse)
					{
						return new HttpResponseMessage(response.StatusCode);
					}
				}

				throw;
			}
		}

        /// <summary>
        /// Reads the body whatever the status code was, so callers check IsSuccessStatusCode first.
        /// T must be readable by DataContractJsonSerializer.
        /// </summary>
        public static async Task<T> ParseJsonResponse<T>(HttpResponseMessage response)
        {
            using (var stream = await response.Content.ReadAsStreamAsync())
            {
                var serializer = new DataContractJsonSerializer(typeof(T));
                return (T)serializer.ReadObject(stream);
            }
        }

		/// <summary>
		/// Returns the HTTP status only for protocol-error WebExceptions, and null for every other
		/// exception.
		/// </summary>
		public static HttpStatusCode? TryGetStatusCode(Exception e)
		{
			if (e is WebException)
            {
				WebException ex = (WebException)e;
				if (ex.Status == WebExceptionStatus.ProtocolError)
				{
					return ((HttpWebResponse)ex.Response).StatusCode;
				}
			}
			return null;
		}
	}
}
