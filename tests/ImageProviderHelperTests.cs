/*
 * Tests two ImageProviderHelper functions against the TestDatabase server: finding a part's
 * earliest and latest measurement that has a time, and deciding whether measurement aggregation is
 * supported for a connection. Each test gets a fresh database, so measurements and the feature
 * list set in one test stay there.
 */
using Zenlelio.WELVIREL.PiWeb.Api.Common.Client;
using Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest;
using Zenlelio.WELVIREL.PiWeb.Connection.Models;
using Zenlelio.WELVIREL.PiWeb.Connection.Models.Login.RequestHandlers;
using Xunit;
using static Zenlelio.WELVIREL.PiWeb.QdbImage.Tests.TestDatabase;

namespace Zenlelio.WELVIREL.PiWeb.QdbImage.Tests
{
   public class ImageProviderHelperTests
   {
      private readonly TestDatabase _Db = new();

      [Fact]
      public void FirstAndLastMeasurementWithATimeOfThePart()
      {
         var part = _Db.Add( Path( "P" ) );
         var other = _Db.Add( Path( "O" ) );
         // The days are added out of order so the result cannot come from insertion order. The
         // first is day 2 and the last is day 19.
         foreach (var day in new[] { 5, 2, 19 })
            _Db.Measure( part, Sample.Day.AddDays( day ), [] );
         // The timeless measurement must be skipped. So must part O's, which lie both before (day
         // 0) and after (day 30) P's range.
         _Db.Measure( part, null, [] );
         _Db.Measure( other, Sample.Day, [] );
         _Db.Measure( other, Sample.Day.AddDays( 30 ), [] );

         Assert.Equal( Sample.Day.AddDays( 2 ), _Db.Server.GetFirstMeasurementWithTimeStamp( part.Path, AggregationMeasurementSelection.Default ).Time );
         Assert.Equal( Sample.Day.AddDays( 19 ), _Db.Server.GetLastMeasurementWithTimeStamp( part.Path, AggregationMeasurementSelection.Default ).Time );
      }

      [Fact]
      public void APartWithoutATimedMeasurementHasNoFirstOrLast()
      {
         var part = _Db.Add( Path( "P" ) );
         _Db.Measure( part, null, [] );

         // Only a timeless measurement exists, so both lookups return null rather than that
         // measurement.
         Assert.Null( _Db.Server.GetFirstMeasurementWithTimeStamp( part.Path, AggregationMeasurementSelection.Default ) );
         Assert.Null( _Db.Server.GetLastMeasurementWithTimeStamp( part.Path, AggregationMeasurementSelection.Default ) );
      }

      /// <summary>
      /// True is expected only for an Http connection whose server lists both JobEngineNotSupported
      /// and MeasurementAggregation. A missing feature or a Local connection each give false.
      /// </summary>
      [Theory]
      [InlineData( DatabaseConnectionType.Http, "JobEngineNotSupported,MeasurementAggregation", true )]
      [InlineData( DatabaseConnectionType.Http, "MeasurementAggregation", false )]
      [InlineData( DatabaseConnectionType.Local, "JobEngineNotSupported,MeasurementAggregation", false )]
      public async Task AggregationNeedsAnHttpConnectionAndBothFeatures( DatabaseConnectionType type, string features, bool expected )
      {
         _Db.Server.FeatureList = features.Split( ',' );

         Assert.Equal( expected, await ImageProviderHelper.GetIsMeasurementAggregationSupportedAsync( _Db.Server, new DatabaseConnection { ConnectionType = type }, EmptyLoginRequestHandler.Instance ) );
      }

      [Fact]
      public async Task NoConnectionOrAFailureMeansNoAggregation()
      {
         // A null connection gives false rather than an exception.
         Assert.False( await ImageProviderHelper.GetIsMeasurementAggregationSupportedAsync( _Db.Server, null!, EmptyLoginRequestHandler.Instance ) );
         // An exception thrown while the database is created is caught and also gives false.
         Assert.False( await ImageProviderHelper.GetIsMeasurementAggregationSupportedAsync( new FailingFactory(), new DatabaseConnection(), EmptyLoginRequestHandler.Instance ) );
      }

      /// <summary>
      /// Every CreateQualityDatabase call throws, as it would for a server that cannot be reached.
      /// </summary>
      private sealed class FailingFactory : IQualityDatabaseFactory
      {
         public IQualityDatabase CreateQualityDatabase( DatabaseConnection connection, ILoginRequestHandler loginRequestHandler ) => throw new InvalidOperationException( "The server cannot be reached." );
      }
   }
}
