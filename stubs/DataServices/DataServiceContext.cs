// Stands in for the OData V3 data-service client (DataServiceContext of System.Data.Services.Client), which
// Mono and net48 have only in an older form. Holds just the members DataSourceLoader and DataSourceCollection
// call. Requests are HTTP GETs answered in OData V3 JSON light ({"value": ..., "odata.nextLink": "..."}).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Services.Common;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Threading;

namespace System.Data.Services.Client
{
	/// <summary>
	/// Client context of one data service; every request goes to a URI below the service root.
	/// </summary>
	public class DataServiceContext
	{
		readonly Uri _baseUri;

		public DataServiceContext(Uri serviceRoot, DataServiceProtocolVersion maxProtocolVersion)
		{
			// V3 is the only version; it is sent with every request.
			_baseUri = serviceRoot;
		}

		/// <summary>
		/// When true, response properties the entity type lacks are skipped; otherwise they fail the load.
		/// </summary>
		public bool IgnoreMissingProperties { get; set; }

		#region Service operations

		/// <summary>
		/// Starts a request to a service operation; the callback runs on the caller's dispatcher (or
		/// synchronization context) when the response has arrived.
		/// </summary>
		public IAsyncResult BeginExecute<TElement>(Uri requestUri, AsyncCallback callback, object state, string httpMethod,
			bool singleResult, params OperationParameter[] operationParameters)
		{
			string query = string.Join("&", operationParameters.Select(p => p.Name + "=" + Uri.EscapeDataString(FormatLiteral(p.Value))));
			Uri uri = ResolveUri(requestUri.OriginalString + (query.Length > 0 ? "?" + query : ""));
			var result = new ExecuteAsyncResult(state, singleResult);
			// The callers send only GET.
			Send(uri, (body, error) =>
			{
				result.Complete(body, error);
				callback?.Invoke(result);
			});
			return result;
		}

		/// <summary>
		/// Ends a BeginExecute call: throws its error, or returns the result converted to TElement.
		/// </summary>
		public IEnumerable<TElement> EndExecute<TElement>(IAsyncResult asyncResult)
		{
			var result = (ExecuteAsyncResult)asyncResult;
			result.AsyncWaitHandle.WaitOne();
			if (result.Error != null)
				throw result.Error;
			object value = ParseJson(result.Body)["value"];
			IEnumerable values = result.SingleResult ? new[] { value } : (IEnumerable)value;
			return values.Cast<object>().Select(v => (TElement)ConvertValue(v, typeof(TElement))).ToList();
		}

		/// <summary>
		/// OData literal form of an operation parameter: strings in single quotes with quotes doubled.
		/// </summary>
		static string FormatLiteral(object value)
		{
			if (value == null)
				return "null";
			if (value is string)
				return "'" + ((string)value).Replace("'", "''") + "'";
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		#endregion

		#region Queries

		/// <summary>
		/// Creates a query over the entity set with the given name.
		/// </summary>
		public DataServiceQuery<T> CreateQuery<T>(string entitySetName)
		{
			return new DataServiceQuery<T>(this, ResolveUri(entitySetName));
		}

		/// <summary>
		/// Reads one feed page: its entities as T and the next-page link, if any.
		/// </summary>
		internal List<T> ReadFeed<T>(string body, out Uri nextLink)
		{
			Dictionary<string, object> feed = ParseJson(body);
			object next;
			nextLink = feed.TryGetValue("odata.nextLink", out next) ? new Uri((string)next, UriKind.RelativeOrAbsolute) : null;
			var result = new List<T>();
			foreach (Dictionary<string, object> row in (IEnumerable)feed["value"])
			{
				T entity = Activator.CreateInstance<T>();
				foreach (KeyValuePair<string, object> cell in row)
				{
					PropertyInfo property = typeof(T).GetProperty(cell.Key, BindingFlags.Public | BindingFlags.Instance);
					if (property == null || property.GetIndexParameters().Length > 0 || !property.CanWrite)
					{
						if (IgnoreMissingProperties)
							continue;
						throw new InvalidOperationException(string.Format("The property '{0}' does not exist on type '{1}'.", cell.Key, typeof(T).FullName));
					}
					property.SetValue(entity, ConvertValue(cell.Value, property.PropertyType), null);
				}
				result.Add(entity);
			}
			return result;
		}

		#endregion

		#region HTTP and JSON

		Uri ResolveUri(string relative)
		{
			return new Uri(_baseUri.OriginalString.TrimEnd('/') + "/" + relative, UriKind.RelativeOrAbsolute);
		}

		/// <summary>
		/// Runs the request on a pool thread and hands body or error to done on the dispatcher (or
		/// synchronization context) of the calling thread, else on the pool thread.
		/// </summary>
		internal static void Send(Uri uri, Action<string, Exception> done)
		{
			Dispatcher dispatcher = Dispatcher.FromThread(Thread.CurrentThread);
			SynchronizationContext context = SynchronizationContext.Current;
			ThreadPool.QueueUserWorkItem(_ =>
			{
				string body = null;
				Exception error = null;
				try
				{
					using (var client = new WebClient { Encoding = Encoding.UTF8 })
					{
						client.Headers[HttpRequestHeader.Accept] = "application/json;odata=minimalmetadata";
						client.Headers["DataServiceVersion"] = "3.0";
						client.Headers["MaxDataServiceVersion"] = "3.0";
						body = client.DownloadString(uri);
					}
				}
				catch (Exception ex)
				{
					error = ex;
				}
				Action complete = () => done(body, error);
				if (dispatcher != null)
					dispatcher.BeginInvoke(DispatcherPriority.Normal, complete);
				else if (context != null)
					context.Post(s => complete(), null);
				else
					complete();
			});
		}

		static Dictionary<string, object> ParseJson(string body)
		{
			return (Dictionary<string, object>)new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(body);
		}

		/// <summary>
		/// Converts a JSON value to a property type; Edm.DateTime arrives as an ISO 8601 string.
		/// </summary>
		static object ConvertValue(object value, Type type)
		{
			if (value == null)
				return null;
			Type target = Nullable.GetUnderlyingType(type) ?? type;
			if (target == typeof(DateTime))
				return DateTime.Parse((string)value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
			return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
		}

		#endregion

		/// <summary>
		/// State of one BeginExecute call.
		/// </summary>
		sealed class ExecuteAsyncResult : IAsyncResult
		{
			readonly ManualResetEvent _done = new ManualResetEvent(false);

			internal ExecuteAsyncResult(object state, bool singleResult)
			{
				AsyncState = state;
				SingleResult = singleResult;
			}

			internal bool SingleResult { get; private set; }
			internal string Body { get; private set; }
			internal Exception Error { get; private set; }

			internal void Complete(string body, Exception error)
			{
				Body = body;
				Error = error;
				_done.Set();
			}

			public object AsyncState { get; private set; }
			public WaitHandle AsyncWaitHandle { get { return _done; } }
			public bool CompletedSynchronously { get { return false; } }
			public bool IsCompleted { get { return _done.WaitOne(0); } }
		}
	}
}
