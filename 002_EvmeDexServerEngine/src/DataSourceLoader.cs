using System;
using System.Collections.Generic;
using System.Data.Services.Client;
using System.Data.Services.Common;
using System.Linq;
using System.Reflection;

namespace EvmeDex.Server.Engine
{
	internal static class DataSourceLoader
	{
		/// <summary>
		/// Reuses a collection already cached under dataSourceId, otherwise asks the service to
		/// define the source, then loads it; the action runs only after all pages arrive.
		/// </summary>
		internal static void LoadAnswerFileDataSource(string serviceAddress, string templateLocator, string templateName,
	    string dataSourceId, Type entityType, Action<DataSourceCollection> dataSourceCollectionLoadedAction)
		{
			// First check to see if the specified dataSourceId has been loaded before; if so, just use it.
			DataSourceCollection dataSourceCollection = GetDataSourceCollection(dataSourceId);
			if (dataSourceCollection != null)
			{
				// A cached collection is handed over as is, even if its load is still running or
				// ended with an error.
				dataSourceCollectionLoadedAction(dataSourceCollection);
				return;
			}
			// Get the specified data from the service.
			System.Data.Services.Client.DataServiceContext dataContext = GetDataContext(serviceAddress);
			Action<string> dataSourceDefinedAction = (resourceName) =>
				{
					dataSourceCollection = GetDataSourceCollection(dataSourceId);
					if (dataSourceCollection != null)
					{
						dataSourceCollectionLoadedAction(dataSourceCollection);
						return;
					}
					dataSourceCollection = CreateDataSource(
						dataContext, dataSourceId, entityType, resourceName);
					dataSourceCollection.Load();
					// Then, finally, let us know when the data is all loaded.
					dataSourceCollection.LoadCompleted += ((s, e) =>
					{
						dataSourceCollectionLoadedAction(dataSourceCollection);
					});
				};
			DefineDataSource(dataContext, templateLocator, templateName, dataSourceId, dataSourceDefinedAction);
		}

	    internal static void LoadCustomDataSource(string serviceAddress, string resourceName,
	    string dataSourceId, Type entityType, Action<DataSourceCollection> dataSourceCollectionLoadedAction)
			{
				// First check to see if the specified dataSourceId has been loaded before; if so, just use it.
				DataSourceCollection dataSourceCollection = GetDataSourceCollection(dataSourceId);
				if (dataSourceCollection != null)
				{
					dataSourceCollectionLoadedAction(dataSourceCollection);
					return;
				}
				// First configure the query to load the expected data.
				System.Data.Services.Client.DataServiceContext dataContext = GetDataContext(serviceAddress);

				dataSourceCollection = CreateDataSource(dataContext, dataSourceId, entityType, resourceName);
				dataSourceCollection.Load();
				// Then, finally, let us know when the data is all loaded.
				dataSourceCollection.LoadCompleted += ((s, e) =>
				{
					dataSourceCollectionLoadedAction(dataSourceCollection);
				});
			}
			
			/// <summary>
			/// Returns null when nothing has yet been cached under this id.
			/// </summary>
			internal static DataSourceCollection GetDataSourceCollection(string dataSourceId)
			{
				DataSourceCollection result;
				if (s_dataSourceCollectionDict == null || !s_dataSourceCollectionDict.TryGetValue(dataSourceId, out result))
					return null;
				return result;
			}

			static DataServiceContext GetDataContext(string serviceAddress)
			{
				// Get the dictionary of data contexts we've already connected to and see if we can use an existing one for this service address.
				DataServiceContext result;
				// Contexts are shared per exact address string, so two spellings of one address
				// get separate contexts.
				if (s_dataContextDict == null || !s_dataContextDict.TryGetValue(serviceAddress, out result))
				{
					s_dataContextDict = s_dataContextDict ?? new Dictionary<string, DataServiceContext>();
					result = new DataServiceContext(new Uri(serviceAddress, UriKind.RelativeOrAbsolute), DataServiceProtocolVersion.V3);
					// Lets entity classes omit properties the service returns without failing
					// materialization.
					result.IgnoreMissingProperties = true;
					s_dataContextDict.Add(serviceAddress, result);
				}
				return result;
			}

			static void DefineDataSource(DataServiceContext dataContext, string templateLocator,
				string templateName, string dataSourceId, Action<string> dataSourceDefinedAction)
			{
				// The service operation call is asynchronous. So, we need a callback to invoke when the operation finishes.
				var parms = new DefineDataSourceParams()
				{
					DataContext = dataContext,
					DataSourceDefinedAction = dataSourceDefinedAction
				};
				// Calls the DefineAnswerFileDataSource service operation with three parameters;
				// its string result names the resource to query.
				dataContext.BeginExecute<string>(new Uri("DefineAnswerFileDataSource", UriKind.Relative), ServiceOperationComplete, parms, "GET", true,
					new UriOperationParameter("templateLocator", templateLocator), new UriOperationParameter("templateName", templateName), new UriOperationParameter("dataSourceId", dataSourceId));
			}

			/// <summary>
			/// Errors are reported through the alert instead of thrown, so on failure the loaded
			/// action is never called.
			/// </summary>
			static void ServiceOperationComplete(IAsyncResult result)
			{
				try
				{
					var parms = (DefineDataSourceParams)result.AsyncState;
					// Get the resource name returned by the service operation.
					string resourceName = parms.DataContext.EndExecute<string>(result).Cast<string>().FirstOrDefault();
					parms.DataSourceDefinedAction(resourceName);
				}
				catch (Exception ex)
				{
					Engine.ExceptionAlert("err_serviceop", ex);
				}
			}

			/// <summary>
			/// Builds the typed collection and CreateQuery&lt;T&gt;(resourceName) by reflection,
			/// since entityType is a run-time Type.
			/// </summary>
			static DataSourceCollection CreateDataSource(DataServiceContext dataContext, string dataSourceId, Type entityType, string resourceName)
			{
				// In the next several lines, we use reflection to do the following:
				// 1. Dynamically create an instance of the DatatServiceCollection<T> we need to contain the results of the upcoming query, where T is the class generated for the query results.
				// 2. Dynamically create the query on the dataContext.
				// The collection and query are passed on as dynamic values.
				// Create an instance of DataServiceCollection<T> to contain result of executing the query and loading the collection.
				// We need to determine the name of T first.
				Type entityCollectionType = typeof(System.Data.Services.Client.DataServiceCollection<>);
				Type typedEntityCollectionType = entityCollectionType.MakeGenericType(entityType);
				dynamic dataCollectionObject = Activator.CreateInstance(typedEntityCollectionType);
				// Now create the query.
				MethodInfo miCreateQuery = dataContext.GetType().GetMethod("CreateQuery", BindingFlags.Public | BindingFlags.Instance);
				MethodInfo miCreateQueryType = miCreateQuery.MakeGenericMethod(entityType);
				dynamic queryObject = miCreateQueryType.Invoke(dataContext, new Object[] { resourceName });
				DataSourceCollection result = new DataSourceCollection(dataCollectionObject, queryObject);

				s_dataSourceCollectionDict = s_dataSourceCollectionDict ?? new Dictionary<string, DataSourceCollection>();
				// Add throws if dataSourceId is already cached, so callers look it up first.
				s_dataSourceCollectionDict.Add(dataSourceId, result);

				return result;
			}

			static Dictionary<string, DataServiceContext> s_dataContextDict; // Keys are service addresses, values are DataServiceContext objects.
			static Dictionary<string, DataSourceCollection> s_dataSourceCollectionDict; // Keys are dataSourceIds, values are DataSourceCollections loaded from those IDs.

			/// <summary>
			/// Carries the context and callback through BeginExecute's async state to
			/// ServiceOperationComplete.
			/// </summary>
			struct DefineDataSourceParams
			{
				internal DataServiceContext DataContext;
				internal Action<string> DataSourceDefinedAction;
			}
	}
}
