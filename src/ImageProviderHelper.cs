/*
 * Extension helpers find the earliest and the latest timestamped measurement under a path, and
 * check whether a database connection supports measurement aggregation. The two lookups build the
 * same filter and differ only in sort direction. Both block until their request finishes. The
 * check opens a quality database, reads the service's feature list, and returns false on any
 * failure.
 */
using System;
using System.Linq;
using log4net;
using Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest;
using Zenlelio.WELVIREL.PiWeb.DataService.Rest;
using Zenlelio.WELVIREL.PiWeb.Connection.Models;
using Zenlelio.WELVIREL.PiWeb.Api.Common.Client;

namespace Zenlelio.WELVIREL.PiWeb.QdbImage
{
	public static class ImageProviderHelper
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(ImageProviderHelper));
		public static SimpleMeasurement GetFirstMeasurementWithTimeStamp(this IInternalDataServiceRestClient dataService, PathInformation sourcePath, AggregationMeasurementSelection aggregateMeasurements)
		{
			// Sorts by timestamp ascending, keeps one row, drops measurements whose timestamp is
			// empty and requests only the timestamp attribute, so the single result is the
			// earliest timestamped measurement.
			var filter = new MeasurementFilterAttributes
			{
				OrderBy = new[] { new Order((ushort)MeasurementAttribute.Timestamp, OrderDirection.Asc, Entity.Measurement) },
				LimitResult = 1,
				AggregationMeasurements = aggregateMeasurements,
				SearchCondition = new GenericSearchAttributeCondition
				{
					Attribute = (ushort)MeasurementAttribute.Timestamp,
					Operation = Operation.IsDifferentFrom,
					Value = string.Empty,
				},
				RequestedMeasurementAttributes = new AttributeSelector(new[] { (ushort)MeasurementAttribute.Timestamp })
			};
			// Result blocks the calling thread until the request completes; FirstOrDefault yields
			// null when nothing matches.
			return dataService.GetMeasurements(sourcePath, filter).Result.FirstOrDefault();
		}
		public static SimpleMeasurement GetLastMeasurementWithTimeStamp(this IInternalDataServiceRestClient dataService, PathInformation sourcePath, AggregationMeasurementSelection aggregateMeasurements)
		{
			// Same filter as the ascending lookup, but descending order makes the single row the
			// latest timestamped measurement.
			var filter = new MeasurementFilterAttributes
			{
				OrderBy = new[] { new Order((ushort)MeasurementAttribute.Timestamp, OrderDirection.Desc, Entity.Measurement) },
				LimitResult = 1,
				AggregationMeasurements = aggregateMeasurements,
				SearchCondition = new GenericSearchAttributeCondition
				{
					Attribute = (ushort)MeasurementAttribute.Timestamp,
					Operation = Operation.IsDifferentFrom,
					Value = string.Empty,
				},
				RequestedMeasurementAttributes = new AttributeSelector(new[] { (ushort)MeasurementAttribute.Timestamp })
			};
			return dataService.GetMeasurements(sourcePath, filter).Result.FirstOrDefault();
		}
		
		/// <summary>
		/// Returns true only for an Http connection whose service lists both feature flags.
		/// </summary>
		public static async System.Threading.Tasks.Task<bool> GetIsMeasurementAggregationSupportedAsync(
			IQualityDatabaseFactory qualityDatabaseFactory, DatabaseConnection connection, ILoginRequestHandler loginRequestHandler)
		{
			// A null connection or any other connection type returns false without contacting a
			// server.
			if (connection == null || connection.ConnectionType != DatabaseConnectionType.Http)
			{
				//This is only supported by Http connections
				return false;
			}

			try
			{
				using (var qdb = qualityDatabaseFactory.CreateQualityDatabase(connection, loginRequestHandler))
				{
					var serviceInformation = await qdb.DataServiceRest.GetServiceInformation().ConfigureAwait(false);
					// Both flags must be present; either one alone yields false.
					return serviceInformation.FeatureList.Contains("JobEngineNotSupported") && serviceInformation.FeatureList.Contains("MeasurementAggregation");
				}
			}
			catch (Exception e)
			{
				// Errors while creating the database or reading service information are logged,
				// and the method then returns false instead of throwing.
				Log.Error("Error while checking for MeasurementAggregation FeatureSwitch", e);
			}

			return false;
		}
	}
}
