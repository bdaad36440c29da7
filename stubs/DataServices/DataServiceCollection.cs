// Stands in for the OData V3 data-service client's collection and query types (DataServiceCollection<T>,
// DataServiceQuery<T>, LoadCompletedEventArgs, QueryOperationResponse, UriOperationParameter of
// System.Data.Services.Client), with just the members DataSourceLoader and DataSourceCollection call.
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace System.Data.Services.Client
{
	/// <summary>
	/// Query over one entity set of a data service.
	/// </summary>
	public class DataServiceQuery<TElement>
	{
		internal DataServiceQuery(DataServiceContext context, Uri requestUri)
		{
			Context = context;
			RequestUri = requestUri;
		}

		internal DataServiceContext Context { get; private set; }
		public Uri RequestUri { get; private set; }
	}

	/// <summary>
	/// Entities loaded page by page from a query; each page raises LoadCompleted on the caller's dispatcher.
	/// </summary>
	public class DataServiceCollection<T> : ObservableCollection<T>
	{
		DataServiceContext _context;
		DataServiceQueryContinuation _continuation;

		public event EventHandler<LoadCompletedEventArgs> LoadCompleted;

		/// <summary>
		/// Starts loading the first page of the query.
		/// </summary>
		public void LoadAsync(DataServiceQuery<T> query)
		{
			_context = query.Context;
			LoadPage(query.RequestUri);
		}

		/// <summary>
		/// Starts loading the page the last response linked to; false when there is none.
		/// </summary>
		public bool LoadNextPartialSetAsync()
		{
			if (_continuation == null)
				return false;
			LoadPage(_continuation.NextLinkUri);
			return true;
		}

		void LoadPage(Uri uri)
		{
			DataServiceContext.Send(uri, (body, error) =>
			{
				QueryOperationResponse response = null;
				if (error == null)
				{
					try
					{
						Uri nextLink;
						foreach (T entity in _context.ReadFeed<T>(body, out nextLink))
							Add(entity);
						_continuation = nextLink == null ? null : new DataServiceQueryContinuation(nextLink);
						response = new QueryOperationResponse(_continuation);
					}
					catch (Exception ex)
					{
						error = ex;
					}
				}
				LoadCompleted?.Invoke(this, new LoadCompletedEventArgs(response, error));
			});
		}
	}

	/// <summary>
	/// Link to the next page of a query result.
	/// </summary>
	public sealed class DataServiceQueryContinuation
	{
		internal DataServiceQueryContinuation(Uri nextLinkUri)
		{
			NextLinkUri = nextLinkUri;
		}

		public Uri NextLinkUri { get; private set; }
	}

	/// <summary>
	/// Response to one page request.
	/// </summary>
	public class QueryOperationResponse
	{
		readonly DataServiceQueryContinuation _continuation;

		internal QueryOperationResponse(DataServiceQueryContinuation continuation)
		{
			_continuation = continuation;
		}

		/// <summary>
		/// The next-page link, or null on the last page.
		/// </summary>
		public DataServiceQueryContinuation GetContinuation()
		{
			return _continuation;
		}
	}

	/// <summary>
	/// Outcome of one page load: Error, or the response when there was none.
	/// </summary>
	public sealed class LoadCompletedEventArgs : AsyncCompletedEventArgs
	{
		internal LoadCompletedEventArgs(QueryOperationResponse response, Exception error)
			: base(error, false, null)
		{
			QueryOperationResponse = response;
		}

		public QueryOperationResponse QueryOperationResponse { get; private set; }
	}

	/// <summary>
	/// Named parameter of a service operation.
	/// </summary>
	public abstract class OperationParameter
	{
		protected OperationParameter(string name, object value)
		{
			Name = name;
			Value = value;
		}

		public string Name { get; private set; }
		public object Value { get; private set; }
	}

	/// <summary>
	/// Service-operation parameter sent in the request URI's query string.
	/// </summary>
	public sealed class UriOperationParameter : OperationParameter
	{
		public UriOperationParameter(string name, object value)
			: base(name, value)
		{
		}
	}
}

namespace System.Data.Services.Common
{
	/// <summary>
	/// OData protocol version of a client context.
	/// </summary>
	public enum DataServiceProtocolVersion
	{
		V3
	}
}
