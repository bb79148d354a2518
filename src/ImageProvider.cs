/*
 * Writes selected inspection plan parts, their measurements and their raw data into a zip archive,
 * and restores such an archive into a target plan model. Backup first collects part paths into a
 * dictionary and writes the metadata and configuration entries. It then walks the parts, writing
 * one plan entry per part, measurement entries in batches, and raw data in batches mapped to entry
 * names. Restore must run in order: plans first, which fill a table from archive to target entity
 * identifiers; then measurements, which use that table and fill a second table for measurement
 * identifiers; then raw data, which reads both tables. Progress goes through one shared notifier,
 * and restore counts accumulate in Statistics.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using DataService.Converters;
using DataService.Rest;
using DataService.Tools;
using log4net;
using RawDataService.Converters;
using Zenlelio.WELVIREL.PiWeb.Api.Common.Client;
using Zenlelio.WELVIREL.PiWeb.Api.Common.Data;
using Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest;
using Zenlelio.WELVIREL.PiWeb.Api.RawDataService.Rest;
using Zenlelio.WELVIREL.PiWeb.Common.Collections;
using Zenlelio.WELVIREL.PiWeb.Common.IO.Compression;
using Zenlelio.WELVIREL.PiWeb.Common.Localization;
using Zenlelio.WELVIREL.PiWeb.Common.ProgressNotification;
using Zenlelio.WELVIREL.PiWeb.Common.Security.Cryptography;
using Zenlelio.WELVIREL.PiWeb.Common.Util;
using Zenlelio.WELVIREL.PiWeb.Connection.Models;
using Zenlelio.WELVIREL.PiWeb.Connection.Models.Login.RequestHandlers;
using Zenlelio.WELVIREL.PiWeb.InspectionPlan;
using Zenlelio.WELVIREL.PiWeb.InspectionPlan.RawData;
using Zenlelio.WELVIREL.PiWeb.Serialization.Xml;
using INotifier = Zenlelio.WELVIREL.PiWeb.Common.ProgressNotification.INotifier;

namespace Zenlelio.WELVIREL.PiWeb.QdbImage
{
   /// <summary>
   /// Each instance works against one connection and the two REST clients given at construction.
   /// Statistics belongs to the instance, so separate restores on one instance add to the same
   /// counters, and nothing here resets them.
   /// </summary>
   public class ImageProvider
   {
      /// <summary>
      /// Extension of each plan entry written under Qdb/InspectionPlans.
      /// </summary>
      private const string InspectionPlansFileExtension = ".xml";

      /// <summary>
      /// Marks both ends of an escaped character in zip entry names. GetZipFileEntryName writes it
      /// around the hex code, and GetPathInformation reads the text between two of them as that
      /// code.
      /// </summary>
      private const char EscapeCharacter = '#';

      /// <summary>
      /// Characters escaped in entry names: those the platform forbids in file names, plus the
      /// escape character itself. Escaping the '#' too means a literal '#' in a path element is
      /// encoded like the others, so decoding never takes it for a delimiter.
      /// </summary>
      private static readonly ReadOnlyHashSet<char> InvalidFileNameCharacters = new ReadOnlyHashSet<char>( Path.GetInvalidFileNameChars().Append( EscapeCharacter ) );

      private static readonly ILog Log = LogManager.GetLogger( "ImageProvider" );
      
      /// <summary>
      /// Creates quality database connections for the plan models and for the aggregation support
      /// check.
      /// </summary>
      private readonly IQualityDatabaseFactory _QualityDatabaseFactory;
      private readonly DatabaseConnection _Connection;
      private readonly DataService.Rest.IInternalDataServiceRestClient _DataService;
      private readonly RawDataService.Rest.IInternalRawDataServiceRestClient _RawDataService;
      private readonly INotifier _Notifier;

      /// <summary>Initializes a new instance of the <see cref="ImageProvider" /> class.</summary>
      /// <param name="qualityDatabaseFactory">The object which creates instances of quality databases.</param>
      /// <param name="connection">The database connection.</param>
      /// <param name="dataService">The data service rest client.</param>
      /// <param name="rawDataService">The raw data service rest client.</param>
      /// <param name="notifier">The notifier. If <c>null</c> notifications are disabled.</param>
      public ImageProvider( IQualityDatabaseFactory qualityDatabaseFactory,
                            DatabaseConnection connection,
                            DataService.Rest.IInternalDataServiceRestClient dataService,
                            RawDataService.Rest.IInternalRawDataServiceRestClient rawDataService,
                            INotifier? notifier )
      {
         _QualityDatabaseFactory = qualityDatabaseFactory;
         _Connection = connection;
         // A null notifier is swapped for a fresh Notifier, so every later call on _Notifier can
         // go without null checks.
         _Notifier = notifier ?? new Notifier();
         _DataService = dataService;
         _RawDataService = rawDataService;
         Statistics = new ImportStatistics();
      }

      /// <summary>Gets the statistics of the processed data during the restore operation</summary>
      /// <value>The statistics.</value>
      public ImportStatistics Statistics { get; }

      /// <summary>
      /// Asks the server whether measurement aggregation is supported, choosing All when it is and
      /// Default otherwise. The result goes into every measurement query filter built during backup
      /// and into the merge lookups during restore.
      /// </summary>
      private async Task<AggregationMeasurementSelection> GetAggregationMeasurementSelectionAsync( ILoginRequestHandler loginRequestHandler )
      {
         return await ImageProviderHelper.GetIsMeasurementAggregationSupportedAsync( _QualityDatabaseFactory, _Connection, loginRequestHandler ).ConfigureAwait( false )
            ? AggregationMeasurementSelection.All
            : AggregationMeasurementSelection.Default;
      }

      /// <summary>
      /// Exports the given paths with included sub-items as well as given measurements to the specified .qdb file.
      /// If <paramref name="options"/> dictates, extern raw data resources are exported.
      /// </summary>
      /// <param name="pathsToBackup">The paths to backup.</param>
      /// <param name="measurementsToBackup">The measurements to backup.</param>
      /// <param name="options">The backup options.</param>
      /// <param name="version">The version.</param>
      /// <param name="e">The cancel event.</param>
      /// <param name="handler">The error handler.</param>
      public void BackupToZipFile(
         PathInformation[]? pathsToBackup,
         Guid[]? measurementsToBackup,
         BackupOptions options,
         Version version,
         CancelEventArgs e,
         ErrorHandler? handler )
      {
         using ZipArchive zipArchive = new( File.Create( options.FileName ), ZipArchiveMode.Create );
         // The parts-only model supplies the part tree, configuration, catalogues and service
         // information. It is connected with the empty login handler and later lends its
         // connection to the full plan models.
         PartsOnlyInspectionPlanModel partsOnlyModel = new( _QualityDatabaseFactory );
         partsOnlyModel.Connect( _Connection, EmptyLoginRequestHandler.Instance );

         // FetchAndCollectParts adds each path and its descendants with Dictionary.Add, which
         // throws on a repeated key, so the list is reduced first. The reduced array is also the
         // one that gets fetched.
         pathsToBackup = pathsToBackup.RemoveChildPathsAndDoublePaths();

         var partsToBackup = FetchAndCollectParts( pathsToBackup, partsOnlyModel );

         // The part count stored here equals the number of dictionary entries, that is the
         // selected paths plus every descendant part.
         WriteZipMeta( partsToBackup.Count, version, zipArchive );
         WriteZipConfiguration( zipArchive, partsOnlyModel );

         // Data is written last. The archive is completed when the using declaration disposes it
         // at the end of the method, and this also happens after a cancel.
         WriteZipData( zipArchive, partsOnlyModel, partsToBackup, measurementsToBackup, options, e );
      }

      /// <summary>
      /// Restore reads Version back through GetMeta and treats anything above 1.0 as holding
      /// namespaced DataMeasurementList entries, which is the form WriteZipData writes.
      /// </summary>
      private void WriteZipMeta( int numberOfParts, Version version, ZipArchive zipArchive )
      {
         var metaData = new MetaData { Version = version.ToString(), PartCount = numberOfParts };

         using (Stream stream = zipArchive.CreateEntry( "Qdb/Meta/MetaData.xml" ).Open())
            SerializationHelper.WriteXML( stream, metaData );
      }

      /// <summary>
      /// Writes the configuration, catalogue and service information of the source database under
      /// Qdb/Meta. Restore loads the configuration and catalogues again to merge them into the
      /// target before plans and measurements are imported.
      /// </summary>
      private void WriteZipConfiguration( ZipArchive zipArchive, PartsOnlyInspectionPlanModel partsOnlyModel )
      {
         using (_Notifier.PushMessage( ResourceHelper.Get( typeof( ImageProvider ), "SaveConfiguration" ) ))
         {
            using (Stream stream = zipArchive.CreateEntry( "Qdb/Meta\\Configuration.xml" ).Open())
               SerializationHelper.WriteXML( stream, partsOnlyModel.Configuration.ToSoap() );

            using (Stream stream = zipArchive.CreateEntry( "Qdb/Meta\\Catalogues.xml" ).Open())
               SerializationHelper.WriteXML( stream, partsOnlyModel.Catalogs.Select( p => p.ToSoap() ).ToList() );

            using (Stream stream = zipArchive.CreateEntry( "Qdb/Meta\\ServiceInformation.xml" ).Open())
               SerializationHelper.WriteXML( stream, partsOnlyModel.ServiceInformation.ToSoap() );
         }
      }

      /// <summary>
      /// For each collected part, fetches its subtree into a plan model and writes the part and its
      /// descendants as one plan entry, then optionally writes its measurements in numbered
      /// entries. Raw data is not written per part. Each raw data owner is stored in rawdataTargets
      /// with a function that builds its entry name, and ExportRawData drains that dictionary
      /// whenever it holds more than 100000 owners, and once more after the last part.
      /// </summary>
      private void WriteZipData( ZipArchive zipArchive, PartsOnlyInspectionPlanModel partsOnlyModel, IReadOnlyCollection<KeyValuePair<PathInformation, PathInformation>> partsToBackup, Guid[]? measurementsToBackup, BackupOptions options, CancelEventArgs cancelEvent )
      {
         using var _ = _Notifier.PushScope( 100, 0, partsToBackup.Count );

         InspectionPlanModel? model = null;
         int countOfEntities = 0;

         // The key is the raw data owner; the value turns a fetched raw data item into its entry
         // name. Add throws if one owner is registered twice, so each entity and each measurement
         // may be reached only once across all parts.
         Dictionary<RawDataTargetEntity, Func<RawData, string>> rawdataTargets = new( RawDataTargetEntityComparer.Default );

         // Queried once for the whole backup; .Result blocks until the server answers.
         var aggregationMeasurementSelection = GetAggregationMeasurementSelectionAsync( LoginRequestHandlerFactory.CreateWithoutContext() ).Result;

         foreach (var partToBackup in partsToBackup)
         {
            var inspectionPlanPath = partToBackup.Key;
            var partsOnlyPath = partToBackup.Value;

            // A cancel before a part ends the whole backup; the entries already written stay in
            // the archive.
            if (cancelEvent.Cancel)
               return;

            using var partMessage = _Notifier.PushMessage( ResourceHelper.Format( typeof( ImageProvider ), "ExportingPart", inspectionPlanPath ) );

            // A fresh model is made for the first part and whenever more than 100000 entities were
            // added to the current one, which drops everything fetched into the old model.
            // Example: parts with 60000 and 50000 entities bring the count to 110000, so the third
            // part starts on a new model with the count back at zero.
            if (model is null || countOfEntities > 100000)
            {
               model = new InspectionPlanModel( _QualityDatabaseFactory );
               model.Initialize( partsOnlyModel.Connection, partsOnlyModel.Configuration, partsOnlyModel.Catalogs, [], null );
               countOfEntities = 0;
            }

            var collection = new DataService.Soap.InspectionPlanCollection();
            Dictionary<PathInformation, PathInformation> paths = [];

            // The root path fetches the whole plan; any other path limits the fetch to that
            // subtree, which the indexer lookup and EnumerateDescendants below rely on.
            if (inspectionPlanPath.IsRoot)
               model.FetchAll( null, false );
            else
               model.FetchAll( null, false, inspectionPlanPath );

            IInspectionPlanEntity entity = model[inspectionPlanPath]!;

            InspectionPlanBase part = entity.ToInspectionPlanBase();

            // partsOnlyPath is the parent of the path that was selected, so with relative paths
            // the selected part stays the first element. Example: selecting /A/B exports /A/B/C
            // relative to /A.
            if (options.ExportRelativePaths)
               part.Path = part.Path.RelativeTo( partsOnlyPath );

            // Maps the exported path back to the path in the source database; the measurement
            // export looks up the part's source path through this map.
            paths.Add( part.Path, inspectionPlanPath );
            collection.Add( part.ToSoap(), null );

            // The lambda captures this part's exported path, so its raw data lands in a folder
            // that mirrors the plan, with '/' giving one folder level per path element.
            if (options.IncludeInspectionPlanRawData)
               rawdataTargets.Add( entity.GetRawDataTargetEntity(), data => "Qdb/InspectionPlanRawData/" + GetZipFileEntryName( part.Path, '/' ) + "/" + data.FileName );
            countOfEntities++;

            // Descendants go into the same collection and the same raw data dictionary as the
            // part, and each one counts toward the model renewal limit.
            foreach (IInspectionPlanEntity subEntity in model.EnumerateDescendants( inspectionPlanPath, EnumerationMode.IncludeOnlyPartsDirectory ))
            {
               // break only ends this inner loop. The collected plan is still written below, and
               // the cancel then stops the outer loop at its next check.
               if (cancelEvent.Cancel)
                  break;

               var plan = subEntity.ToInspectionPlanBase();

               if (options.ExportRelativePaths)
                  plan.Path = subEntity.Path.RelativeTo( partsOnlyPath );

               paths.Add( plan.Path, subEntity.Path );
               collection.Add( plan.ToSoap(), null );

               if (options.IncludeInspectionPlanRawData)
                  rawdataTargets.Add( subEntity.GetRawDataTargetEntity(), data => "Qdb/InspectionPlanRawData/" + GetZipFileEntryName( plan.Path, '/' ) + "/" + data.FileName );

               countOfEntities++;
            }

            using var itemsMessage = _Notifier.PushMessage( ResourceHelper.Format( typeof( ImageProvider ), "ExportedInspectionPlanItems", collection.Count ) );
            // The entry is named after the source path with '.' between elements, giving one flat
            // file per part; for example, elements A and B give Qdb/InspectionPlans/A.B.xml.
            // Characters that are invalid in file names are escaped by GetZipFileEntryName.
            string fileEntryName = GetZipFileEntryName( inspectionPlanPath, '.' );
            using (Stream stream = zipArchive.CreateEntry( "Qdb/InspectionPlans/" + fileEntryName + InspectionPlansFileExtension ).Open())
               SerializationHelper.WriteXML( stream, collection );

            if (options.IncludeMeasurements)
            {
               // A cancel here skips this part's measurements and ends the loop, and raw data
               // still pending in the dictionary is then not written, because the final flush
               // checks the cancel flag.
               if (cancelEvent.Cancel)
                  break;

               var destinationPlan = paths[part.Path];

               // Missing time bounds are taken from the first and last measurements that have a
               // time stamp. If none exists, the bound stays null and EnumerateMeasurements runs
               // only its first, unpaged query.
               var startTime = options.MeasurementStartTime;
               var endTime = options.MeasurementEndTime;

               if (!startTime.HasValue)
               {
                  SimpleMeasurement firstMeasurement = ImageProviderHelper.GetFirstMeasurementWithTimeStamp( _DataService, destinationPlan, aggregationMeasurementSelection );
                  if (firstMeasurement is not null)
                     startTime = firstMeasurement.Time;
               }

               if (!endTime.HasValue)
               {
                  SimpleMeasurement lastMeasurement = ImageProviderHelper.GetLastMeasurementWithTimeStamp( _DataService, destinationPlan, aggregationMeasurementSelection );
                  if (lastMeasurement is not null)
                     endTime = lastMeasurement.Time;
               }

               // continue returns to the loop head, where the same cancel flag ends the backup.
               if (cancelEvent.Cancel)
                  continue;

               int countOfMeasurements = 0;
               int countOfValues = 0;

               var measurements = new List<DataMeasurement>();
               int entryCounter = 0;
               // Chunks come from EnumerateDataMeasurements, each one a bulk split with a 500 ms
               // target time and with its values attached.
               foreach (DataMeasurement[] chunk in EnumerateDataMeasurements( destinationPlan, measurementsToBackup, startTime, endTime, TimeSpan.FromMilliseconds( 500 ), aggregationMeasurementSelection ))
               {
                  // In relative mode each characteristic path is rebuilt as the exported part path
                  // plus its path below the source part; otherwise the source path from the model
                  // is used. Both lookups need the characteristic to be in the current model,
                  // which the FetchAll above loaded.
                  if (options.ExportRelativePaths)
                  {
                     foreach (var characteristic in chunk.SelectMany( m => m.Characteristics ))
                        characteristic.Path = part.Path + model[characteristic.Uuid]!.Path.RelativeTo( destinationPlan );
                  }
                  else
                  {
                     foreach (var characteristic in chunk.SelectMany( m => m.Characteristics ))
                        characteristic.Path = model[characteristic.Uuid]!.Path;
                  }

                  measurements.AddRange( chunk );
                  // Buffered measurements are written as soon as there are more than 500 of them
                  // or more than 100000 values in total, and each write takes the next index.
                  // Example: part A.B flushed twice produces Qdb/Measurements/A.B.000000 and
                  // A.B.000001; the remainder goes out after the loop.
                  if (measurements.Count > 500 || measurements.Sum( m => m.Characteristics.Length ) > 100000)
                  {
                     using (Stream entry = zipArchive.CreateEntry( GetXmlMeasurementEntryName( part.Path, entryCounter ) ).Open())
                        SerializationHelper.WriteXML( entry, new DataService.Soap.DataMeasurementList( measurements.Select( m => m.ToSoap() ) ), "http://schemas.dataservice.example/DataService" );

                     measurements.Clear();

                     entryCounter++;
                  }

                  // Each measurement registers itself as a raw data owner, and its entries are
                  // stored in a folder named after its identifier.
                  if (options.IncludeMeasurementRawData)
                     foreach (var targetEntity in chunk.Select( m => RawDataTargetEntity.CreateForMeasurement( m.Uuid ) ))
                        rawdataTargets.Add( targetEntity, data => "Qdb/MeasurementRawData/" + data.Target.Uuid + "/" + data.FileName );

                  // Value owners use an identifier that combines measurement and characteristic,
                  // and restore splits that identifier on '|'. Only the folder name has '|'
                  // replaced by '_'; the .meta entry holds the target as the server returns it.
                  if (options.IncludeMeasurementValueRawData)
                     foreach (var targetEntity in chunk.SelectMany( m => m.Characteristics, ( m, ch ) => new RawDataTargetEntity( RawDataEntity.MeasurementValue, RawDataHelper.CreateRawDataEntityValueUuid( m.Uuid, ch.Uuid ) ) ))
                        rawdataTargets.Add( targetEntity, data => "Qdb/MeasurementValueRawData/" + data.Target.Uuid.Replace( '|', '_' ) + "/" + data.FileName );

                  countOfMeasurements += chunk.Length;
                  countOfValues += chunk.Sum( m => m.Characteristics.Length );
                  _Notifier.SendMessage( ResourceHelper.Format( typeof( ImageProvider ), "ExportedMeasurementsAndValues", countOfMeasurements, countOfValues ) );

                  // A large raw data backlog is exported early. The keys are copied before the
                  // call, and the dictionary is cleared only after ExportRawData returns, because
                  // the name functions are looked up during the export.
                  if (rawdataTargets.Count > 100000)
                  {
                     ExportRawData( zipArchive, rawdataTargets.Keys.ToArray(), model.RawDataModel, data => rawdataTargets[data.Target]( data ), cancelEvent );
                     rawdataTargets.Clear();
                  }

                  // A cancel here returns without writing the measurements still held in the
                  // buffer.
                  if (cancelEvent.Cancel)
                     return;
               }

               // Writes the remainder that never reached a threshold. A part with no measurements
               // at all gets no measurement entry.
               if (measurements.Count > 0)
               {
                  using (Stream entry = zipArchive.CreateEntry( GetXmlMeasurementEntryName( part.Path, entryCounter ) ).Open())
                     SerializationHelper.WriteXML( entry, new DataService.Soap.DataMeasurementList( measurements.Select( m => m.ToSoap() ) ), "http://schemas.dataservice.example/DataService" );

                  measurements.Clear();
               }
            }
            else
            {
               // Without measurements, the raw data backlog is checked once per part.
               if (rawdataTargets.Count > 100000)
               {
                  ExportRawData( zipArchive, rawdataTargets.Keys.ToArray(), model.RawDataModel, data => rawdataTargets[data.Target]( data ), cancelEvent );
                  rawdataTargets.Clear();
               }
            }
         }

         // model is null only when there were no parts; the final flush is skipped after a cancel.
         if (model != null && rawdataTargets.Count > 0 && !cancelEvent.Cancel)
         {
            ExportRawData( zipArchive, rawdataTargets.Keys.ToArray(), model.RawDataModel, data => rawdataTargets[data.Target]( data ), cancelEvent );
            rawdataTargets.Clear();
         }
      }

      /// <summary>
      /// Works in two passes. The first pass fetches raw data information for each bulk of owners.
      /// The second fetches the content for bulks of that information and writes every item as a
      /// data entry plus a companion .meta entry. Each async call runs on a long-running task and
      /// is waited for with .Result, so this method blocks. A cancel is checked before each bulk
      /// and before each item.
      /// </summary>
      private void ExportRawData( ZipArchive zipArchive, ICollection<RawDataTargetEntity> rawDataTargets, RawDataModel rawDataModel, Func<RawData, string> toFilename, CancelEventArgs cancelEvent )
      {
         if (cancelEvent.Cancel)
            return;

         int countOfExported = 0;
         var rawDataInformationList = new List<RawDataInformation>();

         int countOfFetched = 0;

         foreach (var bulk in rawDataTargets.Split( TimeSpan.FromMilliseconds( 500 ) ))
         {
            if (cancelEvent.Cancel)
               return;

            // FilterNull drops the null slots of the result, so owners without raw data add
            // nothing. countOfFetched counts owners, not items.
            rawDataInformationList.AddRange( Task.Factory.StartNew( () => rawDataModel.GetRawDataInfoAsync( bulk, false, CancellationToken.None ).Result, TaskCreationOptions.LongRunning ).Result!.FilterNull() );

            countOfFetched += bulk.Length;
            _Notifier.SendMessage( ResourceHelper.Format( typeof( ImageProvider ), "FetchedNoOfRawDataItems", countOfFetched, rawDataTargets.Count ) );
         }

         foreach (var bulk in rawDataInformationList.Split( TimeSpan.FromMilliseconds( 500 ) ))
         {
            if (cancelEvent.Cancel)
               return;

            foreach (var rawData in Task.Factory.StartNew( () => rawDataModel.GetRawDataAsync( bulk, CancellationToken.None ).Result, TaskCreationOptions.LongRunning ).Result!.FilterNull())
            {
               if (cancelEvent.Cancel)
                  return;

               string extractPosition = toFilename( rawData );
               // When they differ, the recomputed checksum and the byte length replace the
               // reported values, so the .meta entry written below always describes the bytes
               // actually stored.
               var md5 = HashBuilder.ComputeHash( rawData.Data );
               if (md5 != rawData.MD5)
               {
                  Log.Warn( $"Fixed invalid MD5 checksum for raw with filename '{extractPosition} ({rawData.MD5} => {md5}).'" );
                  rawData.MD5 = md5;
               }
               if (rawData.Size != rawData.Data.Length)
               {
                  Log.Warn( $"Fixed invalid file size for raw with filename '{extractPosition} ({rawData.Size} => {rawData.Data.Length}).'" );
                  rawData.Size = rawData.Data.Length;
               }
               // The entry name and the same name plus '.meta' form the pair that the restore
               // methods join again by stripping the suffix.
               using (var stream = zipArchive.CreateEntry( extractPosition ).Open())
                  stream.Write( rawData.Data, 0, rawData.Data.Length );
               using (var stream = zipArchive.CreateEntry( extractPosition + ".meta" ).Open())
                  SerializationHelper.WriteXML( stream, RawDataInformationExtensions.ToSoap( rawData ) );
               countOfExported++;
            }

            _Notifier.SendMessage( ResourceHelper.Format( typeof( ImageProvider ), "ExportedNoOfRawDataItems", countOfExported, rawDataInformationList.Count ) );
         }

         if (countOfExported > 0)
            _Notifier.SendMessage( ResourceHelper.Format( typeof( ImageProvider ), "ExportedRawDataItems", countOfExported ) );
      }

      /// <summary>
      /// Maps every part to back up to the parent of the selected path it was found under;
      /// WriteZipData uses this value as the base for relative paths. Example: selecting /A/B with
      /// descendant part /A/B/C yields /A/B → /A and /A/B/C → /A. The selected paths are fetched
      /// into the parts-only model first, so that EnumerateDescendants can walk them.
      /// </summary>
      private Dictionary<PathInformation, PathInformation> FetchAndCollectParts( PathInformation[] pathsToBackup, PartsOnlyInspectionPlanModel partsOnlyModel )
      {
         partsOnlyModel.FetchAll( new CancelEventArgs(), true, pathsToBackup );

         var partsToBackup = new Dictionary<PathInformation, PathInformation>();
         foreach (var path in pathsToBackup)
         {
            partsToBackup.Add( path, path.ParentPath );
            foreach (var child in partsOnlyModel.EnumerateDescendants( path, EnumerationMode.Default, true ).Select( p => p.Path ))
               partsToBackup.Add( child, path.ParentPath );
         }

         return partsToBackup;
      }

      /// <summary>
      /// Restores a inspection plan to the specified inspection plan model.
      /// </summary>
      /// <param name="target">The target model.</param>
      /// <param name="filename">The filename to restore from</param>
      /// <param name="destination">The destination.</param>
      /// <param name="pathsToRestore">The paths to restore.</param>
      /// <param name="e">The cancel event.</param>
      /// <param name="handler">The error handler.</param>
      public void Restore( AbstractInspectionPlanModel target, string filename, PathInformation destination, HashSet<PathInformation>? pathsToRestore = null, CancelEventArgs? e = null, ErrorHandler? handler = null )
      {
         // These tables map archive identifiers to target identifiers: the first for plan
         // entities, filled by RestoreInspectionPlans, and the second for measurements, filled
         // while measurements are written. Measurements run with Override and no extend keys, so
         // every measurement is inserted under a new identifier.
         Dictionary<Guid, Guid> inspectionPlanGuidMappingTable = new Dictionary<Guid, Guid>();
         Dictionary<Guid, Guid> measurementGuidMappingTable = new Dictionary<Guid, Guid>();

         // A scope of three steps, advanced by one SetProgress after the plans and one after the
         // measurements.
         using var _ = _Notifier.PushScope( 100, 0, 3 );

         // Step 1 Inspection Plan
         RestoreInspectionPlans( target, filename, pathsToRestore, destination, inspectionPlanGuidMappingTable );
         _Notifier.SetProgress();

         // Step 2 Measurements
         RestoreMeasurements( target, filename, pathsToRestore, destination, null, OverwriteExistingValues.Override, null, e, handler, measurementGuidMappingTable, inspectionPlanGuidMappingTable );
         _Notifier.SetProgress();

         // Step 3 Raw data
         RestoreInspectionPlanRawData( target, filename, destination, e );
         // Measurement raw data needs only the measurement table. Value raw data needs both, since
         // its owner identifier combines a measurement and a characteristic.
         RestoreMeasurementRawData( filename, measurementGuidMappingTable, e );
         RestoreMeasurementValueRawData( filename, measurementGuidMappingTable, inspectionPlanGuidMappingTable, e );
      }

      /// <summary>
      /// Loads the archive plan and gives each entity a new identifier and a path below
      /// destination. It then merges the archive catalogues into a copy of the target catalogues,
      /// adds missing ancestors, and applies the result to the target through a merging model. The
      /// mapping table is filled with the new identifiers before the merge and corrected afterwards
      /// for entities the target already had.
      /// </summary>
      private void RestoreInspectionPlans( AbstractInspectionPlanModel target, string filename, IEnumerable<PathInformation>? pathsToRestore, PathInformation destination, Dictionary<Guid, Guid> entityGuidMappingTable, VersionInfo? versionInfo = null )
      {
         var sw = Stopwatch.StartNew();

         try
         {
            using (_Notifier.PushMessage( ResourceHelper.Get( typeof( ImageProvider ), "RestoringInspectionPlans" ) ))
            {
               InspectionPlanCollection? plan = null;
               // A separate catalogue collection built from the target's catalogues through their
               // SOAP form. MergeAndReplace changes this copy, and the imported model is
               // initialised with it.
               CatalogCollection catalogues = CatalogCollectionExtension.ToRest( new DataService.Soap.CatalogCollection( SerializationHelper.XmlClone( CatalogCollectionExtension.ToSoap( target.Catalogs ).ToArray() ) ) );
               Dictionary<Guid, PathInformation> originalGuidMappingTable = new Dictionary<Guid, PathInformation>();

               Log.Info( "Restoring inspection plan for '" + filename + "'" );

               using (_Notifier.PushScope( 50 ))
               {
                  plan = QdbArchive.LoadInspectionPlans( filename, null, null );
                  if (plan is not null)
                  {
                     // src guid => target guid
                     foreach (InspectionPlanBase entity in plan)
                     {
                        // Example: with destination /D, an entity at /P/C with identifier G1 moves
                        // to /D/P/C under a new identifier N1. G1 → N1 goes into the caller's
                        // table, and G1 → /D/P/C into the local table used after the merge.
                        Guid oldGuid = entity.Uuid;
                        Guid newGuid = Guid.NewGuid();
                        PathInformation newParent = destination + entity.Path;

                        entityGuidMappingTable[oldGuid] = newGuid;
                        originalGuidMappingTable[oldGuid] = newParent;

                        entity.Path = newParent;
                        entity.Uuid = newGuid;
                     }

                     plan = new InspectionPlanCollection( plan );

                     // The archive's catalogue values are reconciled with the target copy and with
                     // the plan before the plan is imported. The configuration and catalogues come
                     // from the archive's Qdb/Meta entries.
                     CatalogMerger.MergeAndReplace( target.Configuration, catalogues, QdbArchive.LoadConfiguration( filename ), QdbArchive.LoadCatalogues( filename ), plan );
                  }
                  else
                  {
                     // With no plan in the archive the collection starts empty, so only the
                     // destination's ancestors are merged.
                     plan = new InspectionPlanCollection();
                  }
               }

               using (_Notifier.PushScope( 50 ))
               {
                  // FillGaps adds each ancestor that the plan lacks, both of the destination and
                  // of every plan path, taking it from the target or creating it new. The paths
                  // are copied into a list first, because FillGaps adds to the plan.
                  FillGaps( destination, plan, target );
                  foreach (var path in new List<PathInformation>( plan.Paths ))
                     FillGaps( path, plan, target );

                  var importedModel = new InspectionPlanModel( _QualityDatabaseFactory );
                  // The imported model shares the target's connection and configuration but uses
                  // the merged catalogue copy.
                  importedModel.Initialize( target.Connection, target.Configuration, catalogues, plan, null );

                  var mergeModel = new MergingInspectionPlanModel( target, importedModel );
                  try
                  {
                     // Messages from the merge reach this notifier only while it is attached; the
                     // finally block detaches it even when the merge throws.
                     _Notifier.AttachTo( new[] { mergeModel.Notifier } );
                     // Counts are taken from the pending additions and updates before they are
                     // applied.
                     UpdateStatistics( importedModel, mergeModel );
                     mergeModel.ApplyChangesToBaseModel( pathsToRestore, null, versionInfo );
                  }
                  finally
                  {
                     _Notifier.DetachFrom( new[] { mergeModel.Notifier } );
                  }

                  // ToArray copies the entries because the loop removes or replaces them. Example:
                  // G1 → N1, where the target already held /D/P/C as U7, so target[N1] is null and
                  // G1 becomes G1 → U7. If nothing sits at that path either, the lookup falls back
                  // to G1 and the entry is removed.
                  foreach (var kvp in entityGuidMappingTable.ToArray())
                  {
                     Guid oldGuid = kvp.Key;
                     Guid newGuid = kvp.Value;

                     // Entities that already existed in the target keep their old identifier, so
                     // the mapping is corrected to the identifier found at the path; an identity
                     // mapping, or one of an entity outside the paths to restore, is removed.
                     if (target[newGuid] is null)
                     {
                        newGuid = target[originalGuidMappingTable[oldGuid]]?.Uuid ?? oldGuid;
                        if (oldGuid == newGuid)
                           entityGuidMappingTable.Remove( oldGuid );
                        else
                           entityGuidMappingTable[oldGuid] = newGuid;
                     }
                  }
               }
            }

            _Notifier.SendMessage( ResourceHelper.Get( typeof( ImageProvider ), "SavedInspectionPlans" ) );
            Log.Info( "Successfully restored inspection plan after " + sw.ElapsedMilliseconds + " ms." );
         }
         catch (Exception e)
         {
            Log.Error( "Error restoring inspection plan after " + sw.ElapsedMilliseconds + " ms.", e );
            throw;
         }
      }

      /// <summary>
      /// Totals count every part and every characteristic of the imported model from the root down.
      /// Added and updated counts come from the merging model, where any item that is not a part
      /// counts as a characteristic.
      /// </summary>
      private void UpdateStatistics( InspectionPlanModel importedModel, MergingInspectionPlanModel mergeModel )
      {
         Statistics.TotalPartCount = importedModel.EnumerateDescendants( PathInformation.Root, EnumerationMode.Default ).Where( InspectionPlanEntityExtensions.IsPart ).Count();
         Statistics.TotalCharacteristicCount = importedModel.EnumerateDescendants( PathInformation.Root, EnumerationMode.Default ).Where( InspectionPlanEntityExtensions.IsCharacteristic ).Count();

         foreach (var item in mergeModel.GetItemsToAdd( EnumerationMode.IncludeStartEntity ))
         {
            if (item.Type == InspectionPlanEntity.Part)
               Statistics.AddedPartCount++;
            else
               Statistics.AddedCharacteristicCount++;
         }

         foreach (var item in mergeModel.GetItemsToUpdate( EnumerationMode.IncludeStartEntity ))
         {
            if (item.Type == InspectionPlanEntity.Part)
               Statistics.UpdatedPartCount++;
            else
               Statistics.UpdatedCharacteristicCount++;
         }
      }

      /// <summary>
      /// Restores the measurements to the specified inspection plan.
      /// </summary>
      /// <param name="target">The target model.</param>
      /// <param name="filename">The filename to read the measurements from.</param>
      /// <param name="pathsToRestore">The paths to restore.</param>
      /// <param name="destination">The destination.</param>
      /// <param name="extendExistingMeasurementsKeys">The global keys of existing measurements that should be extended instead of created</param>
      /// <param name="overwriteExistingValues">Specifies handling of already existing measurement values.</param>
      /// <param name="attributesToBeConcatenated">The attributes to be concatenated if all of the following conditions are met: overwritingExistingValues is set to 'true', attributes to be concatenated are specified explicitly and the corresponding attributes have existing values.</param>
      /// <param name="e">The cancel event.</param>
      /// <param name="handler">The handler.</param>
      /// <param name="guidMappingTable">Mapping old measurement guids to new guids.</param>
      /// <param name="entityMappingTable">Mapping old inspection plan entity guids to new guids.</param>
      public void RestoreMeasurements( AbstractInspectionPlanModel target, string filename, HashSet<PathInformation>? pathsToRestore, PathInformation? destination, ISet<ushort>? extendExistingMeasurementsKeys, OverwriteExistingValues overwriteExistingValues, Dictionary<ushort, string>? attributesToBeConcatenated, CancelEventArgs? e, ErrorHandler? handler, Dictionary<Guid, Guid> guidMappingTable, Dictionary<Guid, Guid> entityMappingTable )
      {
         // Restores each archive entry under Qdb/Measurements in turn. For each entry it reads the
         // list in the format chosen by the archive version and maps identifiers through both
         // tables. It then loads the needed plan subtree into the target once per common part
         // path, prefixes characteristic paths with destination, filters by pathsToRestore and
         // hands the list to the collection overload. The archive's configuration and catalogues
         // are loaded once and reused for every entry.
         Stopwatch sw = Stopwatch.StartNew();
         e ??= new CancelEventArgs();

         Log.Info( "Restoring measurements for '" + filename + "'" );
         try
         {
            using (_Notifier.PushMessage( ResourceHelper.Get( typeof( ImageProvider ), "ImportingMeasurements" ) ))
            {
               HashSet<string> entryNamesWithRecoverableErrors = [];

               // CloseInput false leaves closing the entry stream to its own using block.
               // CheckCharacters false lets the reader accept characters that XML does not allow
               // instead of throwing.
               XmlReaderSettings settings = new XmlReaderSettings
               {
                  CloseInput = false,
                  NameTable = new NameTable(),
                  CheckCharacters = false
               };

               Configuration srcConfiguration = QdbArchive.LoadConfiguration( filename );
               CatalogCollection srcCatalogues = QdbArchive.LoadCatalogues( filename );

               // The progress scope has one step per measurement entry, matching the SetProgress
               // call per entry below. The file is opened for reading with shared read access, and
               // the archive leaves the stream to its own using block.
               using (_Notifier.PushScope( 100, 0, GetMeasurementEntryCount( filename ) ))
               using (FileStream readStream = File.Open( filename, FileMode.Open, FileAccess.Read, FileShare.Read ))
               using (ZipArchive ar = new ZipArchive( readStream, ZipArchiveMode.Read, true, Encoding.UTF8 ))
               {
                  // Archive versions above 1.0 store a namespaced DataMeasurementList, as
                  // WriteZipData writes; older archives hold a plain array. Example: version "1.1"
                  // selects the list and "1.0" the array.
                  bool isVersion11 = new Version( GetMeta( filename ).Version ) > new Version( 1, 0 );
                  // Common part paths already fetched into the target. The set is shared by all
                  // entries, so each part subtree is loaded only once per call.
                  HashSet<PathInformation> catalogUpdatedPath = [];

                  foreach (ZipArchiveEntry xmlMeasurementEntry in ar.Entries)
                  {
                     if (e.Cancel)
                        break;

                     if (!xmlMeasurementEntry.FullName.StartsWith( "Qdb/Measurements" ))
                        continue;
                     string name = xmlMeasurementEntry.FullName;

                     using (_Notifier.PushMessage( ResourceHelper.Format( typeof( ImageProvider ), "SavingMeasurementData", Path.GetFileName( name ) ) ))
                     {
                        _Notifier.SetProgress();
                        // Names whose restore returned Skip are kept in this set, so the same name
                        // is not read again within this call.
                        if (!entryNamesWithRecoverableErrors.Contains( name ))
                        {
                           Log.Debug( $"Reading measurements from '{name}'" );

                           using (Stream entryStream = xmlMeasurementEntry.Open())
                           using (XmlReader reader = XmlReader.Create( entryStream, settings ))
                           {
                              IEnumerable<DataService.Soap.DataMeasurement> soapMeasurements = isVersion11
                                 ? SerializationHelper.GetObject<DataService.Soap.DataMeasurementList>( reader, "http://schemas.dataservice.example/DataService" )
                                 : SerializationHelper.GetObject<DataService.Soap.DataMeasurement[]>( reader, null );
                              IReadOnlyCollection<Api.DataService.Rest.DataMeasurement> measurements = soapMeasurements
                                 .Select( m => DataMeasurementExtension.ToRest( m ) )
                                 .ToList();

                              // rewrite uuid for measurements uuids and part uuids
                              foreach (var measurement in measurements)
                              {
                                 // Measurement identifiers are replaced when an earlier write
                                 // mapped them, and part identifiers follow the plan restore's
                                 // table.
                                 if (guidMappingTable.TryGetValue( measurement.Uuid, out Guid mappedUuid ))
                                    measurement.Uuid = mappedUuid;
                                 if (entityMappingTable.TryGetValue( measurement.PartUuid, out mappedUuid ))
                                    measurement.PartUuid = mappedUuid;
                                 if (measurement.Characteristics is not null && measurement.Characteristics.Length != 0)
                                 {
                                    // The common part is computed on destination-prefixed paths so
                                    // that it matches the restored plan. Example: characteristics
                                    // /P/C1 and /P/C2 with destination /D give /D/P, which is
                                    // fetched into the target on first sight so later target[path]
                                    // lookups find the characteristics.
                                    PathInformation commonPath = measurement.Characteristics.Select( ch => destination + ch.Path ).FindCommonParentPart();
                                    // partial load plan
                                    if (!catalogUpdatedPath.Contains( commonPath ))
                                    {
                                       catalogUpdatedPath.Add( commonPath );
                                       target.FetchAll( e, true, commonPath );
                                    }

                                    // Characteristic paths are rewritten in place with the same
                                    // prefix, for example /P/C1 becomes /D/P/C1, and the
                                    // collection overload then resolves them against the target.
                                    if (measurement.Characteristics is not null && measurement.Characteristics.Length != 0)
                                    {
                                       foreach (var ch in measurement.Characteristics)
                                          ch.Path = destination + ch.Path;
                                    }
                                 }
                              }

                              // Only measurements of parts at or below the paths to restore are written.
                              if (pathsToRestore is not null)
                                 measurements = measurements.Where( m => m.Characteristics.Length != 0 && pathsToRestore.Any( m.Characteristics.Select( ch => ch.Path ).FindCommonParentPart().IsAtOrBelow ) ).ToList();

                              // measurementPartUuidIsAlreadySet is true here, so a measurement
                              // without any characteristics keeps its mapped part identifier even
                              // when no other measurement of that part supplies one. A Skip result
                              // marks the entry name.
                              if (RestoreMeasurements( target, measurements, srcConfiguration, srcCatalogues, destination, extendExistingMeasurementsKeys, overwriteExistingValues, attributesToBeConcatenated, e, handler, guidMappingTable, name, null, true ) == ErrorOption.Skip)
                                 entryNamesWithRecoverableErrors.Add( name );
                           }
                        }
                        else
                           Log.Debug( $"Skipping measurements from '{name}'" );
                     }
                  }
               }
            }

            Log.Info( "Successfully restored measurements after " + sw.ElapsedMilliseconds + " ms." );
         }
         catch (Exception exception)
         {
            Log.Error( "Error restoring measurements after " + sw.ElapsedMilliseconds + " ms.", exception );
            throw;
         }
      }

      /// <summary>
      /// Imports the given measurements to the specified inspection plan.
      /// If measurements with matching gloal keys already exist, new values and attributes can be appended to them.
      /// </summary>
      /// <param name="target">The target inspection plan.</param>
      /// <param name="measurements">The measurements.</param>
      /// <param name="sourceConfiguration">The source configuration of the measurements.</param>
      /// <param name="sourceCatalogs">The source catalogues of the measurements.</param>
      /// <param name="destination">The destination path.</param>
      /// <param name="extendExistingMeasurementsKeys">The global keys of existing measurements that should be extended instead of created.</param>
      /// <param name="overwriteExistingValues">Specifies handling of already existing measurement values.</param>
      /// <param name="attributesToBeConcatenated">The attributes to be concatenated if all of the following conditions are met: overwritingExistingValues is set to 'true', attributes to be concatenated are specified explicitly and the corresponding attributes have existing values.</param>
      /// <param name="e">The cancel event.</param>
      /// <param name="handler">The error handler.</param>
      /// <param name="guidMappingTable">Mapping old measurement guids to new guids.</param>
      /// <param name="sourceFileName">The name of the file the measurements were read from.</param>
      /// <param name="finalMeasurementRevision">An action that is executed at the end of the restoration to revise measurements once more immediately before they are saved to QDB</param>
      /// <param name="measurementPartUuidIsAlreadySet">Specifies whether measurements already have their PartUuid set. If so, measurements with missing Characteristics are not removed.</param>
      public ErrorOption RestoreMeasurements( AbstractInspectionPlanModel target,
         IEnumerable<DataMeasurement> measurements,
         Configuration sourceConfiguration,
         CatalogCollection sourceCatalogs,
         PathInformation destination,
         ISet<ushort>? extendExistingMeasurementsKeys,
         OverwriteExistingValues overwriteExistingValues,
         Dictionary<ushort, string>? attributesToBeConcatenated,
         CancelEventArgs? e,
         ErrorHandler? handler,
         Dictionary<Guid, Guid>? guidMappingTable,
         string sourceFileName,
         Action<DataMeasurement>? finalMeasurementRevision = null,
         bool measurementPartUuidIsAlreadySet = false )
      {
         // Drops characteristics unknown to the target and merges the source catalogues into the
         // target, with retries. It then aligns attributes and part and characteristic identifiers
         // with the target, and writes the batches that CreateInsert yields, retrying each one as
         // the error handler decides. The return value is the option of the last handled error, or
         // None when nothing failed.
         ErrorOption errorOption = ErrorOption.None;
         e ??= new CancelEventArgs();
         guidMappingTable ??= new Dictionary<Guid, Guid>();

         var workingCopy = new List<DataMeasurement>();

         var aggregationMeasurementSelection = GetAggregationMeasurementSelectionAsync( LoginRequestHandlerFactory.CreateWithoutContext() ).Result;

         foreach (DataMeasurement measurement in measurements)
         {
            // A characteristic whose path has no target entity is removed. A measurement left with
            // none is dropped, while one that had no characteristics from the start is kept.
            // Example: with 1 of 3 characteristics unknown, the measurement is kept with 2; with 3
            // of 3 unknown, it is dropped.
            if (measurement.Characteristics is not null && measurement.Characteristics.Length != 0)
            {
               measurement.Characteristics = measurement.Characteristics
                  .Where( characteristic => target[characteristic.Path] is not null )
                  .ToArray();
               if (measurement.Characteristics.Length != 0)
                  workingCopy.Add( measurement );
            }
            else
               workingCopy.Add( measurement );
         }

         Log.Info( $"Restoring {workingCopy.Count} measurements to '{destination}'" );
         var sw = Stopwatch.StartNew();

         /// Before going into import, check, if catalogue entries must be updated, because they are nessecairy for the import
         do
         {
            try
            {
               // Each attempt rebuilds the catalogue copy from the target, so a Retry from the
               // handler starts again from the target's current state.
               CatalogCollection targetCatalogue = new CatalogCollection( CatalogExtension.ToRest( SerializationHelper.XmlClone( CatalogCollectionExtension.ToSoap( target.Catalogs ).ToArray() ) ) );
               CatalogMerger.MergeAndReplace( target.Configuration, targetCatalogue, sourceConfiguration, sourceCatalogs, workingCopy );

               UpdateCatalogueValues( target, targetCatalogue );
            }
            catch (Exception exception)
            {
               exception = new Exception( ResourceHelper.Format<ImageProvider>( "CatalogueUpdateError", Path.GetFileName( sourceFileName ), exception.InnerException is not null ? exception.InnerException.Message : exception.Message ), exception );
               // Without a handler the exception propagates. With a handler, Retry loops again,
               // Cancel sets the cancel flag, and any other answer continues with the import.
               if (!HandleError( handler, ref errorOption, e, exception ))
                  throw;
            }
         }
         while (errorOption == ErrorOption.Retry);

         // A cancel, whether from the catalogue step or from the caller, skips all writes, but the
         // method still logs and returns errorOption.
         if (!e.Cancel)
         {
            if (workingCopy.Count > 0)
            {
               Dictionary<Guid, Guid> renamingPlanEntityUuids = [];
               List<DataMeasurement> measurementWithoutExistingCharacteristics = [];
               foreach (DataMeasurement measurement in workingCopy)
               {
                  // Attributes that are empty or not measurement keys are removed, and time values
                  // are normalised; see RemoveInvalidAttributes.
                  measurement.Attributes = RemoveInvalidAttributes( measurement.Attributes, target.Configuration );

                  // Maps each original part identifier to the target part that holds the
                  // measurement's characteristics, computed once per identifier. Example: two
                  // measurements with part X and characteristics under /D/P; the first looks up
                  // /D/P as U and stores X → U, and the second reuses it. This replaces any
                  // identifier set from the plan table.
                  if (renamingPlanEntityUuids.ContainsKey( measurement.PartUuid ))
                     measurement.PartUuid = renamingPlanEntityUuids[measurement.PartUuid];
                  else if (measurement.Characteristics is not null && measurement.Characteristics.Length != 0)
                  {
                     Guid newPlanEntityUuid = target[measurement.Characteristics.Select( ch => ch.Path ).FindCommonParentPart()]!.Uuid;
                     renamingPlanEntityUuids[measurement.PartUuid] = newPlanEntityUuid;
                     measurement.PartUuid = newPlanEntityUuid;
                  }
                  else
                     measurementWithoutExistingCharacteristics.Add( measurement );

                  // Characteristic identifiers are taken from the target entity at each path; the
                  // filter above ensures every remaining path exists.
                  measurement.Characteristics.ForEach( ch => ch.Uuid = target[ch.Path]!.Uuid );
               }

               // A measurement without characteristics borrows the part identifier found for
               // another measurement of the same original part. If none was found, it is dropped
               // unless the caller states that its part identifier is already valid.
               foreach (var measurement in measurementWithoutExistingCharacteristics)
               {
                  if (renamingPlanEntityUuids.ContainsKey( measurement.PartUuid ))
                     measurement.PartUuid = renamingPlanEntityUuids[measurement.PartUuid];
                  else if (!measurementPartUuidIsAlreadySet)
                     workingCopy.Remove( measurement );
               }

               // CreateInsert is lazy, so each batch is built just before it is written, and new
               // identifiers enter the table as the enumeration proceeds.
               foreach (var changes in CreateInsert( target, workingCopy, guidMappingTable, extendExistingMeasurementsKeys, overwriteExistingValues, attributesToBeConcatenated, target.Configuration, aggregationMeasurementSelection, finalMeasurementRevision ))
               {
                  do
                  {
                     try
                     {
                        // On a retry, the measurements of this insert batch are first deleted by
                        // identifier, so an insert that partly succeeded is not created twice.
                        if (errorOption == ErrorOption.Retry)
                        {
                           if (changes.Insert is not null && changes.Insert.Length != 0)
                              _DataService.DeleteMeasurementsByUuid( changes.Insert.Select( m => m.Uuid ).ToArray() ).Wait();
                        }

                        // Reset before each attempt, so a successful attempt ends the retry loop
                        // with None.
                        errorOption = ErrorOption.None;
                        if (changes.Insert is not null && changes.Insert.Length != 0)
                           _DataService.CreateMeasurementValues( changes.Insert ).Wait();

                        if (changes.Update is not null && changes.Update.Length != 0)
                           _DataService.UpdateMeasurementValues( changes.Update ).Wait();
                     }
                     catch (Exception exception)
                     {
                        exception = new Exception( ResourceHelper.Format<ImageProvider>( "SavingMeasurementDataError", Path.GetFileName( sourceFileName ), exception.InnerException is not null ? exception.InnerException.Message : exception.Message ), exception );

                        if (!HandleError( handler, ref errorOption, e, exception ))
                           throw;
                     }
                  }
                  while (errorOption == ErrorOption.Retry);
               }
            }
         }
         Log.Info( "Wrote measurements after " + sw.ElapsedMilliseconds + " ms." );

         return errorOption;
      }

      /// <summary>
      /// Returns false only when there is no handler, which makes the caller rethrow. Otherwise the
      /// handler's answer is stored, and Cancel also sets the cancel flag.
      /// </summary>
      private static bool HandleError( ErrorHandler? handler, ref ErrorOption errorOption, CancelEventArgs e, Exception ex )
      {
         if (handler is not null)
         {
            errorOption = handler( ex );
            if (errorOption == ErrorOption.Cancel)
               e.Cancel = true;
            return true;
         }

         return false;
      }

      /// <summary>
      /// Gives every measurement a fresh identifier first, and without extend keys all measurements
      /// become inserts. With keys, a measurement whose part is known and that has a value for
      /// every key joins a group keyed by part path and key values; the others become inserts. For
      /// each group the server is queried for measurements with the same key values. Each match is
      /// merged with the group and becomes an update; with no match, the group merges into its
      /// first member, which becomes an insert. Batches are split by value count, with a limit of
      /// 100000.
      /// </summary>
      private IEnumerable<DataChanges> CreateInsert( AbstractInspectionPlanModel target, IList<DataMeasurement> measurements, Dictionary<Guid, Guid> guidMappingTable, ICollection<ushort>? extendExistingMeasurementsKeys, OverwriteExistingValues overwriteExistingValues, Dictionary<ushort, string>? attributesToBeConcatenated, Configuration targetConfiguration, AggregationMeasurementSelection aggregationMeasurementSelection, Action<DataMeasurement>? finalMeasurementRevision = null )
      {
         foreach (var measurement in measurements)
            guidMappingTable[measurement.Uuid] = Guid.NewGuid();

         var updateList = new List<DataMeasurement>();
         List<DataMeasurement> insertList = new();

         if (extendExistingMeasurementsKeys is not null && extendExistingMeasurementsKeys.Count > 0)
         {
            var sortedGlobalKeyAttributes = new ReadOnlyList<ushort>( extendExistingMeasurementsKeys );

            var measurementsGroupedByGlobalKeys = new MultiDictionary<MeasurementMergeKey, DataMeasurement>( new MeasurementMergeKeyEqualityComparer() );
            foreach (var measurement in measurements)
            {
               bool addedToGroup = false;
               var part = target[measurement.PartUuid];
               if (part is not null && part.Path is not null)
               {
                  List<MeasurementMergeAttributeDescription> globalKeyAttributes = [];
                  foreach (ushort keyIndex in sortedGlobalKeyAttributes)
                  {
                     // The first key without a value ends the loop and leaves the list shorter
                     // than the key set, so the measurement is inserted on its own. Example: keys
                     // 4 and 6 with only 4 set give one entry against two keys.
                     string value = measurement.GetAttributeValue( keyIndex );
                     if (string.IsNullOrEmpty( value ))
                        break;
                     globalKeyAttributes.Add( new MeasurementMergeAttributeDescription( keyIndex, value ) );
                  }
                  if (globalKeyAttributes.Count == sortedGlobalKeyAttributes.Count)
                  {
                     MeasurementMergeKey currentGlobalKey = new MeasurementMergeKey( part.Path, globalKeyAttributes.AsReadOnly() );
                     measurementsGroupedByGlobalKeys.Add( currentGlobalKey, measurement );
                     addedToGroup = true;
                  }
               }
               if (!addedToGroup)
               {
                  PrepareMeasurement( measurement, guidMappingTable, true, finalMeasurementRevision );
                  insertList.Add( measurement );
               }
            }

            foreach (var globalKeyMeasurementPair in measurementsGroupedByGlobalKeys.KeyValues)
            {
               var valueFilterAttributes = new MeasurementValueFilterAttributes
               {
                  AggregationMeasurements = aggregationMeasurementSelection,
                  RequestedValueAttributes = new( AllAttributeSelection.All ),
                  RequestedMeasurementAttributes = new( AllAttributeSelection.All ),
                  SearchCondition = MergeKeyToSearchCondition( globalKeyMeasurementPair.Key )
               };
               bool hasCandidate = false;
               // Every existing match receives the merge of the whole group, and the group's
               // identifiers end up mapped to the last match merged.
               foreach (var queriedMeasurement in _DataService.GetMeasurementValues( globalKeyMeasurementPair.Key.Path, valueFilterAttributes ).Result)
               {
                  hasCandidate = true;
                  var mergedMeasurement = MergeMeasurements( queriedMeasurement, globalKeyMeasurementPair.Value, overwriteExistingValues, attributesToBeConcatenated, targetConfiguration );
                  foreach (var measurement in globalKeyMeasurementPair.Value)
                     guidMappingTable[measurement.Uuid] = mergedMeasurement.Uuid;

                  PrepareMeasurement( mergedMeasurement, guidMappingTable, false, finalMeasurementRevision );
                  updateList.Add( mergedMeasurement );
               }
               // if no matching measurement is found, the first measurement of the group is stored as a normal measurement
               // all others are merged with this new existing one
               if (!hasCandidate)
               {
                  // With no match, the first member becomes the base and the rest are merged into
                  // it. It is then inserted under the fresh identifier it was given at the start.
                  DataMeasurement firstMeasurement = MergeMeasurements( null, globalKeyMeasurementPair.Value, overwriteExistingValues, attributesToBeConcatenated, targetConfiguration );

                  PrepareMeasurement( firstMeasurement, guidMappingTable, true, finalMeasurementRevision );
                  insertList.Add( firstMeasurement );
               }
            }

            foreach (var insert in insertList.Split( 100000, m => m.Characteristics.Length ))
               yield return DataChanges.CreateInsert( insert );

            foreach (var update in updateList.Split( 100000, m => m.Characteristics.Length ))
               yield return DataChanges.CreateUpdate( update );
         }
         else
         {
            // All inserts: each measurement takes its fresh identifier and counts as added.
            measurements.ForEach( m => PrepareMeasurement( m, guidMappingTable, true, finalMeasurementRevision ) );

            foreach (var insert in measurements.Split( 100000, m => m.Characteristics.Length ))
               yield return DataChanges.CreateInsert( insert );
         }
      }

      /// <summary>
      /// One key attribute gives a plain equality test, and several give an AND of equality tests.
      /// Example: keys 4 = A and 6 = B become And(4 = A, 6 = B). CreateInsert builds keys only with
      /// one value per configured key and requires at least one key, so the exception does not
      /// arise from there.
      /// </summary>
      private GenericSearchCondition MergeKeyToSearchCondition( MeasurementMergeKey mergeKey )
      {
         if (mergeKey.Attributes.Count < 1)
            throw new ArgumentException( "At least one attribute must be defined" );
         if (mergeKey.Attributes.Count == 1)
         {
            return new GenericSearchAttributeCondition
            {
               Attribute = mergeKey.Attributes.First().Key,
               Operation = Operation.Equal,
               Value = mergeKey.Attributes.First().Value
            };
         }

         var conditions = new List<GenericSearchCondition>( mergeKey.Attributes.Count );
         foreach (var attributeDescription in mergeKey.Attributes)
         {
            conditions.Add( new GenericSearchAttributeCondition
            {
               Attribute = attributeDescription.Key,
               Operation = Operation.Equal,
               Value = attributeDescription.Value
            } );
         }
         return new GenericSearchAnd( conditions.ToArray() );
      }

      /// <summary>
      /// New measurements take their mapped identifier and count toward added measurements and
      /// values. Merged measurements keep the server identifier and are counted in
      /// MergeMeasurements instead. The revision hook runs last in both cases.
      /// </summary>
      private void PrepareMeasurement( DataMeasurement measurement, IReadOnlyDictionary<Guid, Guid> guidMappingTable, bool newMeasurement = true, Action<DataMeasurement>? finalMeasurementRevision = null )
      {
         if (newMeasurement)
         {
            if (guidMappingTable.TryGetValue( measurement.Uuid, out Guid newUuid ))
               measurement.Uuid = newUuid;

            Statistics.AddedMeasurementCount++;
            Statistics.AddedValueCount += measurement.Characteristics.Length;
         }

         finalMeasurementRevision?.Invoke( measurement );
      }

      /// <summary>
      /// Merges measurements into one base: the given existing measurement, or, when none is given,
      /// the first of the list. Null is returned only for an empty list. Attributes are keyed by
      /// attribute key and characteristics by identifier. Whether an attribute present in both is
      /// overwritten depends on the mode: Override always overwrites, OverrideWithRecentValue only
      /// when the base is older, and otherwise only missing or "0" catalogue values are replaced.
      /// </summary>
      private DataMeasurement MergeMeasurements( DataMeasurement? baseMeasurement, IEnumerable<DataMeasurement> mergeMeasurements, OverwriteExistingValues overwriteExistingValues, Dictionary<ushort, string>? attributesToBeConcatenated, Configuration targetConfiguration )
      {
         if (baseMeasurement is null)
         {
            baseMeasurement = mergeMeasurements.FirstOrDefault();
            if (baseMeasurement is null)
               return null!;
            mergeMeasurements = mergeMeasurements.SkipFirst();
         }

         var finalAttributes = baseMeasurement.Attributes?.ToDictionary( m => m.Key ) ?? new Dictionary<ushort, Api.DataService.Rest.Attribute>();
         var finalCharacteristics = baseMeasurement.Characteristics?.ToDictionary( c => c.Uuid ) ?? new Dictionary<Guid, DataCharacteristic>();
         foreach (var mergeMeasurement in mergeMeasurements)
         {
            bool changedSomething = false;
            bool changedSomethingInValues = false;

            bool overwriteSingleAttribute = false;
            switch (overwriteExistingValues)
            {
               case OverwriteExistingValues.Override:
                  overwriteSingleAttribute = true;
                  break;
               case OverwriteExistingValues.OverrideWithRecentValue:
                  // A null answer, given when a time is missing on either side, counts as not
                  // older, so nothing is overwritten.
                  bool? baseMeasurementIsOlder = CheckIfBaseMeasurementIsOlder( baseMeasurement, mergeMeasurement );

                  if (baseMeasurementIsOlder != null && (bool) baseMeasurementIsOlder)
                  {
                     overwriteSingleAttribute = true;
                  }
                  break;
            }
            if (mergeMeasurement.Attributes is not null)
               changedSomething = MergeAttributes( finalAttributes, mergeMeasurement.Attributes, attributesToBeConcatenated, overwriteSingleAttribute, targetConfiguration );

            if (mergeMeasurement.Characteristics is not null)
            {
               foreach (var characteristic in mergeMeasurement.Characteristics)
               {
                  // A characteristic that is already present with a value has its attributes
                  // merged, and counts as an updated value when anything changed. Otherwise the
                  // incoming characteristic replaces or adds the entry and counts as an added
                  // value.
                  if (finalCharacteristics.ContainsKey( characteristic.Uuid ) && finalCharacteristics[characteristic.Uuid].Value is not null)
                  {
                     var attributeDictionary = finalCharacteristics[characteristic.Uuid].Value.Attributes?.ToDictionary( attr => attr.Key ) ?? new Dictionary<ushort, Api.DataService.Rest.Attribute>();
                     if (MergeAttributes( attributeDictionary, characteristic.Value.Attributes, attributesToBeConcatenated, overwriteSingleAttribute, targetConfiguration ))
                     {
                        finalCharacteristics[characteristic.Uuid].Value.Attributes = attributeDictionary.Values.ToArray();
                        changedSomethingInValues = true;
                        Statistics.UpdatedValueCount++;
                     }
                  }
                  else
                  {
                     finalCharacteristics[characteristic.Uuid] = characteristic;
                     Statistics.AddedValueCount++;
                  }
               }
            }

            if (changedSomething || changedSomethingInValues)
               Statistics.UpdatedMeasurementCount++;
         }
         // The merged sets are written back to the base, which is the object returned; their order
         // follows the dictionaries.
         baseMeasurement.Attributes = finalAttributes.Values.ToArray();
         baseMeasurement.Characteristics = finalCharacteristics.Values.ToArray();

         return baseMeasurement;
      }

      /// <summary>
      /// Compares the time attributes of both measurements in UTC. Returns null when either lacks a
      /// time attribute or its raw value is null, true when the base is earlier, and false when it
      /// is equal or later. Example: a base at 10:00 UTC and a merge at 11:00 UTC give true.
      /// </summary>
      private static bool? CheckIfBaseMeasurementIsOlder( Api.DataService.Rest.DataMeasurement baseMeasurement, Api.DataService.Rest.DataMeasurement mergeMeasurement )
      {
         bool? baseMeasurementIsOlder = null;
         var baseMeasurementTimestamp = baseMeasurement.Attributes.FirstOrDefault( att => att.Key == DefaultAttribute.Time );
         var mergeMeasurementTimestamp = mergeMeasurement.Attributes.FirstOrDefault( att => att.Key == DefaultAttribute.Time );

         if (baseMeasurementTimestamp is not null && mergeMeasurementTimestamp is not null)
         {
            var rawBaseMeasurementTimestampValue = baseMeasurementTimestamp.GetRawValue( typeof( DateTime ) );
            var rawMergeMeasurementTimestampValue = mergeMeasurementTimestamp.GetRawValue( typeof( DateTime ) );

            if (rawBaseMeasurementTimestampValue is not null && rawMergeMeasurementTimestampValue is not null)
            {
               var comparison = DateTime.Compare( ( (DateTime) rawBaseMeasurementTimestampValue ).ToUniversalTime(), ( (DateTime) rawMergeMeasurementTimestampValue ).ToUniversalTime() );
               baseMeasurementIsOlder = comparison < 0;
            }
         }
         return baseMeasurementIsOlder;
      }

      /// <summary>
      /// Merge overlay attributes into final attributes
      /// </summary>
      /// <param name="finalAttributes">attributes that are extended and updated with attributes that do not exist yet</param>
      /// <param name="overlayAttributesArray">new attributes</param>
      /// <param name="attributesToBeConcatenated">new and existing values are concatenated, if new values exist, but no concatenation selector was provided</param>
      /// <param name="overwriteExistingValues">all existing attributes will be overwritten with new values</param>
      /// <param name="targetConfiguration">used to decide if values exist</param>
      /// <returns>true, if there is any change</returns>
      private static bool MergeAttributes( Dictionary<ushort, Api.DataService.Rest.Attribute> finalAttributes, Api.DataService.Rest.Attribute[] overlayAttributesArray, Dictionary<ushort, string>? attributesToBeConcatenated, bool overwriteExistingValues, Configuration targetConfiguration )
      {
         bool changedSomething = false;
         foreach (var overlayAttribute in overlayAttributesArray)
         {
            // Concatenation takes precedence over overwriting. Example: existing value A, the
            // string ';' given for the key, and new value B give A;B. Otherwise the new attribute
            // replaces the old one when overwriting, when the key is missing, or when a catalogue
            // attribute holds "0". The result reports a change even if the new value equals the
            // old one.
            if (CanConcatenateAttribute( finalAttributes, overlayAttribute, attributesToBeConcatenated ))
            {
               changedSomething = true;
               // Save and concatenate all new values if a concatenation selector is set.
               string newValue = finalAttributes[overlayAttribute.Key].Value + attributesToBeConcatenated![overlayAttribute.Key] + overlayAttribute.Value;
               finalAttributes[overlayAttribute.Key] = new Api.DataService.Rest.Attribute( overlayAttribute.Key, newValue );
            }
            else if (overwriteExistingValues
                     || !finalAttributes.ContainsKey( overlayAttribute.Key )
                     || (targetConfiguration.GetDefinition( overlayAttribute.Key ) is CatalogAttributeDefinition && finalAttributes[overlayAttribute.Key].Value == "0"))
            {
               changedSomething = true;
               // Save new values if it does not exist or has a catalog value == "0".
               finalAttributes[overlayAttribute.Key] = overlayAttribute;
            }
         }
         return changedSomething;
      }

      private static bool CanConcatenateAttribute( Dictionary<ushort, Api.DataService.Rest.Attribute> finalAttributes, Api.DataService.Rest.Attribute overlayAttribute, Dictionary<ushort, string>? attributesToBeConcatenated )
      {
         // True only when concatenation strings exist, one is given for this key, and the existing
         // attribute has a non-empty value. An empty existing value falls back to the normal
         // replace rules.
         return !attributesToBeConcatenated.IsNullOrEmpty()
                && attributesToBeConcatenated!.ContainsKey( overlayAttribute.Key )
                && finalAttributes.ContainsKey( overlayAttribute.Key )
                && !finalAttributes[overlayAttribute.Key].Value.IsNullOrEmpty();
      }

      /// <summary>
      /// Merge the given catalogue into the current model. Modifies the Model.
      /// </summary>
      /// <param name="model">The model.</param>
      /// <param name="importedCatalogs">The imported catalogs.</param>
      public static void UpdateCatalogueValues( AbstractInspectionPlanModel model, CatalogCollection importedCatalogs )
      {
         // Runs without a login context. Catalogues that exist only in the imported collection are
         // ignored. For an existing catalogue, new entries need at least one non-blank attribute
         // value, and existing entries are updated only when their text form differs ignoring
         // case, so a change of letter case alone is not sent. The catalogues are refreshed once
         // if anything changed, so later lookups on the model see the new entries.
         var db = model.QualityDatabaseFactory.CreateQualityDatabase( model.Connection, LoginRequestHandlerFactory.CreateWithoutContext() );
         var oldCatalogs = model.Catalogs.ToDictionary( cat => cat.Uuid );

         bool integrationOccured = false;

         foreach (var c in importedCatalogs)
         {
            if (oldCatalogs.ContainsKey( c.Uuid ))
            {
               var oldCat = oldCatalogs[c.Uuid];
               // Example: an imported entry whose key is unknown to the target and whose attribute
               // values are all blank is neither created nor updated.
               var creationList = c.CatalogEntries.Where( e => oldCat[e.Key] is null ).Where( e => e.Attributes.Length != 0 && e.Attributes.Any( a => !string.IsNullOrWhiteSpace( a.Value ) ) ).ToArray();
               var updateList = c.CatalogEntries.Where( e => oldCat[e.Key] is not null ).Where( e => !string.Equals( e.ToString(), oldCat[e.Key].ToString(), StringComparison.OrdinalIgnoreCase ) ).ToArray();
               if (creationList.Length > 0)
               {
                  db.DataServiceRest.CreateCatalogEntries( c.Uuid, creationList ).Wait();
                  integrationOccured = true;
               }
               if (updateList.Length > 0)
               {
                  // The update sends the target catalogue's identity and valid attributes together
                  // with only the changed entries.
                  var cat = new Catalog
                  {
                     Uuid = oldCat.Uuid,
                     Name = oldCat.Name,
                     ValidAttributes = oldCat.ValidAttributes,
                     CatalogEntries = updateList
                  };
                  db.DataServiceRest.UpdateCatalogs( new[] { cat } ).Wait();
                  integrationOccured = true;
               }
            }
         }
         if (integrationOccured)
         {
            model.RefreshCatalogues().Wait();
         }

      }
      /// <summary>
      /// Collects raw data of plan entities from two layouts. Under Qdb/InspectionPlanRawData a
      /// file sits next to file.meta, as written by backup; under Qdb/RawData the .meta replaces
      /// the file extension. Each item is assigned to the target entity at its folder path below
      /// destination and created there, and items without such an entity are skipped.
      /// </summary>
      private void RestoreInspectionPlanRawData( AbstractInspectionPlanModel target, string filename, PathInformation destination, CancelEventArgs? e )
      {
         using (_Notifier.PushMessage( ResourceHelper.Get( typeof( ImageProvider ), "ImportingInspectionPlanRawData" ) ))
         {
            Stopwatch sw = Stopwatch.StartNew();
            e ??= new CancelEventArgs();

            try
            {
               Log.Info( "Restoring inspection plan raw data for '" + filename + "'." );
               using (FileStream readStream = File.Open( filename, FileMode.Open, FileAccess.Read, FileShare.Read ))
               using (ZipArchive ar = new ZipArchive( readStream, ZipArchiveMode.Read, false, Encoding.UTF8 ))
               {
                  Dictionary<string, RawDataInformation> inspectionPlanRawDataDictionary = new Dictionary<string, RawDataInformation>();

                  foreach (var entry in ar.Entries)
                  {
                     if (e.Cancel)
                        break;

                     if (entry.FullName.StartsWith( "Qdb/InspectionPlanRawData" ) || entry.FullName.StartsWith( "Qdb/RawData" ))
                     {
                        if (entry.FullName.StartsWith( "Qdb/InspectionPlanRawData" ))
                        {
                           // Both the data entry and its .meta entry map to the same key, so
                           // whichever comes first adds the pair once. A missing .meta yields an
                           // empty information object from GetObject.
                           string originalFileName = entry.FullName.EndsWith( ".meta" ) ? entry.FullName.Substring( 0, entry.FullName.Length - ".meta".Length ) : entry.FullName;
                           if (!inspectionPlanRawDataDictionary.ContainsKey( originalFileName ))
                              inspectionPlanRawDataDictionary.Add( originalFileName, GetObject<RawDataService.Soap.RawDataInformation>( ar, originalFileName + ".meta" ).ToRest() );
                        }
                        else
                        {
                           if (!entry.FullName.EndsWith( ".meta" ))
                           {
                              // Example: Qdb/RawData/P/img.png looks for Qdb/RawData/P/img.meta.
                              // Path.Combine may insert the platform separator, which is turned
                              // back into '/' to match zip entry names. Files without such a .meta
                              // are skipped.
                              string metaFileName = Path.Combine( Path.GetDirectoryName( entry.FullName ), Path.GetFileNameWithoutExtension( entry.FullName ) ) + ".meta";
                              metaFileName = metaFileName.Replace( Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar );
                              var metaFileEntry = ar.GetEntry( metaFileName );
                              if (metaFileEntry is not null && !inspectionPlanRawDataDictionary.ContainsKey( entry.FullName ))
                              {
                                 using (Stream stream = metaFileEntry.Open())
                                    inspectionPlanRawDataDictionary.Add( entry.FullName, SerializationHelper.GetObject<RawDataService.Soap.RawDataInformation>( new XmlTextReader( stream ) { XmlResolver = null }, null ).ToRest() );
                              }
                           }

                        }
                     }
                  }

                  foreach (KeyValuePair<string, RawDataInformation> keyValuePair in inspectionPlanRawDataDictionary)
                  {
                     if (e.Cancel)
                        break;

                     bool isInspectionPlanRawData = keyValuePair.Key.StartsWith( "Qdb/InspectionPlanRawData" );
                     byte[] fileContent = ZipHelper.ToArray( ar.GetEntry( keyValuePair.Key ) );

                     RawDataInformation rawDataInformation = keyValuePair.Value;

                     // The folder part of the entry name, minus the prefix, is decoded into a plan
                     // path and placed below destination. Example:
                     // Qdb/InspectionPlanRawData/P/C1/img.png with destination /D gives /D/P/C1.
                     // CorrectPath then adjusts element types to what the target holds.
                     PathInformation path = destination + GetPathInformation( keyValuePair.Key, isInspectionPlanRawData ? "Qdb/InspectionPlanRawData" : "Qdb/RawData" );
                     path = CorrectPath( target, path );

                     IInspectionPlanEntity? entity = target[path];

                     if (entity is not null)
                     {
                        // The owner is rewritten to the entity's identifier in the target, which
                        // after the plan restore differs from the one in the archive.
                        rawDataInformation.Target.Uuid = entity.Uuid.ToString();
                        _RawDataService.CreateRawData( rawDataInformation, fileContent ).Wait();
                     }
                  }
               }

               Log.Info( "Successfully restored inspection plan raw data after " + sw.ElapsedMilliseconds + " ms." );
            }
            catch (Exception exception)
            {
               Log.Error( "Error restoring inspection plan raw data after " + sw.ElapsedMilliseconds + " ms.", exception );
               throw;
            }
         }
      }

      /// <summary>
      /// Pairs every entry under Qdb/MeasurementRawData with its .meta and reads the owning
      /// measurement identifier from it. That identifier is mapped through the measurement table or
      /// kept as it is, and the raw data is created on the server. Owners that are not valid GUIDs
      /// are skipped with a warning.
      /// </summary>
      private void RestoreMeasurementRawData( string filename, Dictionary<Guid, Guid> measGuidMappingTable, CancelEventArgs? e )
      {
         using (_Notifier.PushMessage( ResourceHelper.Get( typeof( ImageProvider ), "ImportingMeasurementRawData" ) ))
         {
            Stopwatch sw = Stopwatch.StartNew();
            e = e ?? new CancelEventArgs();

            try
            {
               Log.Info( "Restoring measurement raw data for '" + filename + "'." );
               // The archive owns the stream from File.OpenRead and closes it when disposed.
               using (ZipArchive ar = new ZipArchive( File.OpenRead( filename ), ZipArchiveMode.Read, false, Encoding.UTF8 ))
               {
                  Dictionary<string, RawDataInformation> measurementRawDataDictionary = new Dictionary<string, RawDataInformation>();

                  foreach (var entry in ar.Entries)
                  {
                     if (e.Cancel)
                        break;

                     if (entry.FullName.StartsWith( "Qdb/MeasurementRawData" ))
                     {
                        string originalFileName = entry.FullName.EndsWith( ".meta" ) ? entry.FullName.Substring( 0, entry.FullName.Length - ".meta".Length ) : entry.FullName;
                        if (!measurementRawDataDictionary.ContainsKey( originalFileName ))
                           measurementRawDataDictionary.Add( originalFileName, GetObject<RawDataService.Soap.RawDataInformation>( ar, originalFileName + ".meta" ).ToRest() );
                     }
                  }

                  foreach (KeyValuePair<string, RawDataInformation> keyValuePair in measurementRawDataDictionary)
                  {
                     if (e.Cancel)
                        break;

                     Guid guid;
                     try
                     {
                        guid = new Guid( keyValuePair.Value.Target.Uuid );
                     }
                     catch (Exception)
                     {
                        Log.Warn( "This is not a measurement guid. This additional data entry will be skipped." );
                        continue;
                     }
                     if (!measGuidMappingTable.TryGetValue( guid, out Guid newGuid ))
                        newGuid = guid;
                     keyValuePair.Value.Target = new RawDataTargetEntity( RawDataEntity.Measurement, newGuid.ToString() );
                     byte[] fileContent = ZipHelper.ToArray( ar.GetEntry( keyValuePair.Key ) );
                     _RawDataService.CreateRawData( keyValuePair.Value, fileContent ).Wait();
                  }
               }

               Log.Info( "Successfully restored measurement raw data after " + sw.ElapsedMilliseconds + " ms." );
            }
            catch (Exception exception)
            {
               Log.Error( "Error restoring measurement raw data after " + sw.ElapsedMilliseconds + " ms.", exception );
               throw;
            }
         }
      }

      /// <summary>
      /// Pairs every entry under Qdb/MeasurementValueRawData with its .meta, whose owner identifier
      /// has the form measurement|characteristic. Each half is mapped through its own table or
      /// kept, and a half that is not a GUID becomes Guid.Empty. Example: M|C with mappings M → M2
      /// and C → C2 becomes the combined identifier of M2 and C2. Owners without exactly two
      /// non-empty halves are skipped.
      /// </summary>
      private void RestoreMeasurementValueRawData( string filename, Dictionary<Guid, Guid> measGuidMappingTable, Dictionary<Guid, Guid> entityGuidMappingTable, CancelEventArgs? e )
      {
         using (_Notifier.PushMessage( ResourceHelper.Get( typeof( ImageProvider ), "ImportingMeasurementValueRawData" ) ))
         {
            Stopwatch sw = Stopwatch.StartNew();
            
            e = e ?? new CancelEventArgs();

            try
            {
               Log.Info( "Restoring measurement value raw data for '" + filename + "'." );
               using (ZipArchive ar = new ZipArchive( File.OpenRead( filename ), ZipArchiveMode.Read, false, Encoding.UTF8 ))
               {
                  Dictionary<string, RawDataInformation> measurementValueRawDataDictionary = new Dictionary<string, RawDataInformation>();

                  foreach (var entry in ar.Entries)
                  {
                     if (e.Cancel)
                        break;

                     if (entry.FullName.StartsWith( "Qdb/MeasurementValueRawData" ))
                     {
                        string originalFileName = entry.FullName.EndsWith( ".meta" ) ? entry.FullName.Substring( 0, entry.FullName.Length - ".meta".Length ) : entry.FullName;
                        if (!measurementValueRawDataDictionary.ContainsKey( originalFileName ))
                           measurementValueRawDataDictionary.Add( originalFileName, GetObject<RawDataService.Soap.RawDataInformation>( ar, originalFileName + ".meta" ).ToRest() );
                        // Progress advances for every matching entry, data and .meta alike.
                        _Notifier.SetProgress();
                     }
                  }

                  foreach (KeyValuePair<string, RawDataInformation> keyValuePair in measurementValueRawDataDictionary)
                  {
                     if (e.Cancel)
                        break;

                     string[] uuids = keyValuePair.Value.Target.Uuid.Split( '|' );
                     if (uuids.Length == 2 && !String.IsNullOrEmpty( uuids[0] ) && !String.IsNullOrEmpty( uuids[1] ))
                     {
                        Guid measurementGuid = Guid.Empty;
                        try
                        {
                           measurementGuid = new Guid( uuids[0] );
                        }
                        catch (Exception)
                        {
                        }
                        if (!measGuidMappingTable.TryGetValue( measurementGuid, out Guid newMeasurmentGuid ))
                           newMeasurmentGuid = measurementGuid;

                        Guid entityGuid = Guid.Empty;
                        try
                        {
                           entityGuid = new Guid( uuids[1] );
                        }
                        catch (Exception)
                        {
                        }

                        if (!entityGuidMappingTable.TryGetValue( entityGuid, out Guid entityGuidNew ))
                           entityGuidNew = entityGuid;

                        keyValuePair.Value.Target = new RawDataTargetEntity
                        {
                           Entity = RawDataEntity.MeasurementValue,
                           Uuid = RawDataHelper.CreateRawDataEntityValueUuid( newMeasurmentGuid, entityGuidNew )
                        };
                        byte[] fileContent = ZipHelper.ToArray( ar.GetEntry( keyValuePair.Key ) );
                        _RawDataService.CreateRawData( keyValuePair.Value, fileContent ).Wait();
                     }
                  }

                  Log.Info( "Successfully restored measurement raw data after " + sw.ElapsedMilliseconds + " ms." );
               }
            }
            catch (Exception exception)
            {
               Log.Error( "Error restoring measurement raw data after " + sw.ElapsedMilliseconds + " ms.", exception );
               throw;
            }
         }
      }

      /// <summary>
      /// Yields the measurements of a path in two stages. First, a single unpaged query filters on
      /// the time attribute being equal to an empty string. Then, when both bounds are set, it
      /// pages through the time window in ascending time order, with the page limit starting at
      /// 500.
      /// </summary>
      private IEnumerable<SimpleMeasurement> EnumerateMeasurements( PathInformation sourcePath, Guid[]? measurementsToBackup, DateTime? from, DateTime? to, AggregationMeasurementSelection aggregationMeasurementSelection )
      {
         var measurementsFilterAttributes =
            new MeasurementFilterAttributes
            {
               MeasurementUuids = measurementsToBackup,
               AggregationMeasurements = aggregationMeasurementSelection,
               OrderBy = [
                  new Order( DefaultAttribute.Time, OrderDirection.Asc, Entity.Measurement )
               ],
               RequestedMeasurementAttributes = new AttributeSelector( AllAttributeSelection.All ),
               SearchCondition = new GenericSearchAttributeCondition { Attribute = DefaultAttribute.Time, Operation = Operation.Equal, Value = string.Empty }
            };
         foreach (var measurement in _DataService.GetMeasurements( sourcePath, measurementsFilterAttributes ).Result)
            yield return measurement;

         if (!from.HasValue || !to.HasValue)
            yield break;

         // Each page restarts at the time of the last new measurement with an inclusive lower
         // bound, so measurements at that time come back again. lastFetch holds every identifier
         // returned so far and keeps them from being yielded twice. Example: a page of 500 ending
         // at time T makes the next query start at T, and the rows at T already seen are skipped.
         var lastFetch = new HashSet<Guid>();
         int limit = 500;
         while (from <= to)
         {
            measurementsFilterAttributes = new MeasurementFilterAttributes
            {
               LimitResult = limit,
               MeasurementUuids = measurementsToBackup,
               OrderBy = [
                  new Order( DefaultAttribute.Time, OrderDirection.Asc, Entity.Measurement )
               ],
               RequestedMeasurementAttributes = new AttributeSelector( AllAttributeSelection.All ),
               AggregationMeasurements = aggregationMeasurementSelection,
               SearchCondition = CreateTimeMeasurementSearchCondition( from, to.Value )
            };

            int counter = 0, known = lastFetch.Count;
            foreach (var measurement in _DataService.GetMeasurements( sourcePath, measurementsFilterAttributes ).Result)
            {
               counter++;
               if (!lastFetch.Contains( measurement.Uuid ))
               {
                  lastFetch.Add( measurement.Uuid );
                  from = measurement.TimeOrMinDate;
                  yield return measurement;
               }
            }

            // A page with fewer rows than asked for is the last one. A full page of only known
            // identifiers holds measurements of one timestamp, so the next page asks for twice as
            // many rows to reach past that timestamp.
            if (counter < limit)
               yield break;
            if (lastFetch.Count == known)
               limit *= 2;
         }
      }

      /// <summary>
      /// Builds an AND of inclusive bounds on the time attribute, leaving out the lower bound when
      /// from is null. Round-trip formatting keeps the DateTime kind, writing 'Z' for UTC values
      /// and an offset for local ones.
      /// </summary>
      private static GenericSearchCondition CreateTimeMeasurementSearchCondition( DateTime? from, DateTime to )
      {
         var innerSearchConditions = new List<GenericSearchCondition>();

         if (from.HasValue)
         {
            innerSearchConditions.Add(
               new GenericSearchAttributeCondition
               {
                  Attribute = DefaultAttribute.Time,
                  Operation = Operation.GreaterThanOrEqual,
                  Value = XmlConvert.ToString( from.Value, XmlDateTimeSerializationMode.RoundtripKind )
               }
            );
         }
         innerSearchConditions.Add(
            new GenericSearchAttributeCondition
            {
               Attribute = DefaultAttribute.Time,
               Operation = Operation.LessThanOrEqual,
               Value = XmlConvert.ToString( to, XmlDateTimeSerializationMode.RoundtripKind )
            }
         );

         return new GenericSearchAnd( innerSearchConditions.ToArray() );
      }

      private IEnumerable<DataMeasurement[]> EnumerateDataMeasurements( PathInformation sourcePath, Guid[]? measurementsToBackup, DateTime? @from, DateTime? to, TimeSpan targetBulkTime, AggregationMeasurementSelection aggregationMeasurementSelection )
      {
         // For each bulk of measurements, fetches their values by identifier in one request. It
         // then copies time, identifier and attributes from the measurement onto the value record,
         // since the value request asks only for the default measurement attributes. Measurements
         // without values get an empty record, so every measurement of the bulk appears in the
         // chunk.
         foreach (var bulk in EnumerateMeasurements( sourcePath, measurementsToBackup, from, to, aggregationMeasurementSelection ).Split( targetBulkTime ))
         {
            var measurementValueFilter = new MeasurementValueFilterAttributes()
            {
               AggregationMeasurements = aggregationMeasurementSelection,
               RequestedMeasurementAttributes = new AttributeSelector( AllAttributeSelection.Default ),
               RequestedValueAttributes = new AttributeSelector( AllAttributeSelection.All ),
               MeasurementUuids = bulk.Select( m => m.Uuid ).ToArray()
            };
            var values = _DataService.GetMeasurementValues( null, measurementValueFilter ).Result.ToDictionary( d => d.Uuid );

            foreach (var measurement in bulk)
            {
               if (!values.TryGetValue( measurement.Uuid, out DataMeasurement? dataMeasurement ))
                  values[measurement.Uuid] = dataMeasurement = new DataMeasurement();

               dataMeasurement.Time = measurement.Time;
               dataMeasurement.Uuid = measurement.Uuid;
               dataMeasurement.Attributes = measurement.Attributes;
            }

            yield return values.Values.ToArray();
         }
      }

      private static string GetZipFileEntryName( PathInformation pathInfo, char pathSeparator )
      {
         // Joins the path elements with the given separator and escapes each forbidden character
         // as '#', its hex code and '#'. Example: element a:b becomes a#3A#b, and a '#' in an
         // element becomes #23#.
         StringBuilder sb = new StringBuilder();
         bool first = true;

         foreach (var part in pathInfo)
         {
            if (!first)
               sb.Append( pathSeparator );
            first = false;
            string pathString = part.ToString();
            for (int i = 0; i < pathString.Length; i++)
            {
               char currentCharacter = pathString[i];
               if (InvalidFileNameCharacters.Contains( currentCharacter ))
               {
                  sb.Append( EscapeCharacter );
                  sb.Append( ( (int) currentCharacter ).ToString( "X" ) );
                  sb.Append( EscapeCharacter );
               }
               else
               {
                  sb.Append( currentCharacter );
               }
            }
         }

         string retVal = sb.ToString();
         // A leading separator, which appears when the first element's text is empty, is removed
         // once.
         if (retVal.StartsWith( pathSeparator.ToString() ))
            retVal = retVal.Substring( 1 );

         return retVal;
      }

      private static string GetXmlMeasurementEntryName( PathInformation pathInfo, int entryIndex )
      {
         // The index is padded to six digits; for example, part A.B with index 3 gives
         // Qdb/Measurements/A.B.000003. Restore reads every entry with the Qdb/Measurements
         // prefix.
         return $"Qdb/Measurements/{GetZipFileEntryName( pathInfo, '.' )}.{entryIndex:000000}";
      }

      private static PathInformation GetPathInformation( string fileEntry, string archivePath )
      {
         // Drops the last segment, the file name, and joins the rest with the platform separator;
         // the archive prefix and the separator after it are then cut off. An entry directly under
         // the prefix leaves only the prefix, which is shorter than removeLength, and maps to the
         // root. Example: Qdb/RawData/img.png gives Qdb/RawData, 11 characters against 12, so the
         // result is Root.
         var parts = fileEntry.Split( new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries );
         fileEntry = String.Join( new string( Path.DirectorySeparatorChar, 1 ), parts, 0, parts.Length - 1 );
         int removeLength = archivePath.Length + 1;
         if (removeLength > fileEntry.Length)
            return PathInformation.Root;

         fileEntry = fileEntry.Substring( removeLength );

         fileEntry = fileEntry.Replace( Path.DirectorySeparatorChar, '/' );

         StringBuilder sb = new StringBuilder();
         StringBuilder innerNumberStringBuilder = new StringBuilder();
         bool inNumber = false;
         foreach (var character in fileEntry)
         {
            // Text between two '#' characters is read as a hex code and turned into its character,
            // and a decoded '/' or '\' is written with a leading backslash. Example: P#3A#1
            // becomes P:1.
            if (character == EscapeCharacter)
            {
               if (!inNumber)
               {
                  inNumber = true;
               }
               else
               {
                  inNumber = false;
                  char resultCharacter = (char) int.Parse( innerNumberStringBuilder.ToString(), NumberStyles.AllowHexSpecifier );

                  if (resultCharacter == '/' || resultCharacter == '\\')
                     sb.Append( '\\' + resultCharacter.ToString() );
                  else
                     sb.Append( resultCharacter );

                  innerNumberStringBuilder.Clear();
               }
            }
            else if (inNumber)
            {
               innerNumberStringBuilder.Append( character );
            }
            else
            {
               sb.Append( character );
            }
         }

         return PathHelper.String2PartPathInformation( sb.ToString() );
      }

      /// <summary>
      /// Counts the entries under Qdb/Measurements, which gives the number of progress steps used
      /// by RestoreMeasurements.
      /// </summary>
      private static int GetMeasurementEntryCount( string fileName )
      {
         using (FileStream readStream = File.Open( fileName, FileMode.Open, FileAccess.Read, FileShare.Read ))
         using (ZipArchive zipArchive = new ZipArchive( readStream, ZipArchiveMode.Read, false, Encoding.UTF8 ))
         {
            return zipArchive.Entries.Count( e => e.FullName.StartsWith( "Qdb/Measurements" ) );
         }
      }
      
      /// <summary>
      /// Reads Qdb/Meta/MetaData.xml; an archive without it yields a new, empty MetaData. The
      /// reader's XmlResolver is null, so external resources referenced by the XML are not
      /// resolved.
      /// </summary>
      private static MetaData GetMeta( string fileName )
      {
         using (FileStream readStream = File.Open( fileName, FileMode.Open, FileAccess.Read, FileShare.Read ))
         using (ZipArchive zipArchive = new ZipArchive( readStream, ZipArchiveMode.Read, false, Encoding.UTF8 ))
         {
            var metaDataEntry = zipArchive.GetEntry( "Qdb/Meta/MetaData.xml" );
            if(metaDataEntry is null)
               return new MetaData();

            using var stream = metaDataEntry.Open();
            return SerializationHelper.GetObject<MetaData>(new XmlTextReader( stream ) { XmlResolver = null }, null)!;
         }
      }

      /// <summary>
      /// Deserialises a named entry. A missing entry returns a new T, so callers receive an empty
      /// object rather than null.
      /// </summary>
      private static T GetObject<T>( ZipArchive zipArchive, string name ) where T : class, new()
      {
         var zipArchiveEntry = zipArchive.GetEntry( name );
         if (zipArchiveEntry is null)
            return new T();

         using var stream = zipArchiveEntry.Open();
         return SerializationHelper.GetObject<T>( new XmlTextReader( stream ) { XmlResolver = null }, null );
      }

      /// <summary>
      /// Walks from path up to, but not including, the root and adds every ancestor the plan is
      /// missing. It uses the target's own entity when there is one, and otherwise creates a new
      /// entry with a fresh identifier, a part or a characteristic by the type of the path.
      /// Example: for /D/P/C where the plan lacks /D/P and /D, and the target holds only /D, /D/P
      /// is created new and /D is copied.
      /// </summary>
      private static void FillGaps( PathInformation path, InspectionPlanCollection plan, AbstractInspectionPlanModel srcModel )
      {
         for (var curPath = path; !curPath.IsRoot; curPath = curPath.ParentPath)
         {
            if (!plan.Contains( curPath ))
            {
               var entity = srcModel[curPath];
               if (entity is not null)
               {
                  plan.Add( entity.ToInspectionPlanBase(), null );
               }
               else
               {
                  InspectionPlanBase tmpItem;
                  if (curPath.Type == InspectionPlanEntity.Part)
                     tmpItem = new InspectionPlanPart();
                  else
                     tmpItem = new InspectionPlanCharacteristic();
                  tmpItem.Path = curPath;
                  tmpItem.Uuid = Guid.NewGuid();
                  plan.Add( tmpItem, null );
               }
            }
         }
      }

      /// <summary>
      /// Null input returns null. Only non-empty attributes whose key the configuration marks as a
      /// measurement key are kept. A time value is normalised by the method below and dropped when
      /// that throws, so a time attribute holding text that is not a date is removed while the
      /// other attributes stay.
      /// </summary>
      private static Api.DataService.Rest.Attribute[]? RemoveInvalidAttributes( Api.DataService.Rest.Attribute[]? atts, Configuration configuration )
      {
         if (atts is null)
            return null;

         List<Api.DataService.Rest.Attribute> corrected = new List<Api.DataService.Rest.Attribute>( atts.Length );
         foreach (var att in atts)
         {
            if (!String.IsNullOrEmpty( att.Value ) && configuration.IsMeasurementKey( att.Key ))
            {
               if (att.Key == DefaultAttribute.Time)
               {
                  try
                  {
                     corrected.Add( new Api.DataService.Rest.Attribute( att.Key, FixTimeAttributeWithUnspecifiedTimeZone( att.Value ) ) );
                  }
                  catch
                  {
                  }
               }
               else
               {
                  corrected.Add( att );
               }
            }
         }
         return corrected.ToArray();
      }

      /// <summary>
      /// Parses the value keeping its kind. A value without a zone designator is taken as local
      /// time and rewritten with the local offset, while values with 'Z' or an offset are returned
      /// as given.
      /// </summary>
      private static string FixTimeAttributeWithUnspecifiedTimeZone( string timeAtributeValue )
      {
         var time = XmlConvert.ToDateTime( timeAtributeValue, XmlDateTimeSerializationMode.RoundtripKind );
         if (time.Kind == DateTimeKind.Unspecified)
         {
            time = DateTime.SpecifyKind( time, DateTimeKind.Local );
            return XmlConvert.ToString( time, XmlDateTimeSerializationMode.RoundtripKind );
         }

         return timeAtributeValue;
      }
      /// <summary>
      /// Rebuilds the path element by element against the model. When a prefix is not found, the
      /// last element is tried with the other type, part for characteristic or the reverse; if that
      /// fails too, the whole path is returned unchanged. Example: /D/P/C, where the archive typed
      /// C as a part but the target has a characteristic C, comes back with C as a characteristic.
      /// Null models, null paths and the root are returned as given.
      /// </summary>
      private static PathInformation CorrectPath( AbstractInspectionPlanModel model, PathInformation path )
      {
         if (model is null || path is null || path.IsRoot)
            return path;

         List<PathElement> splittedPath = [];

         foreach (PathElement element in path)
         {
            splittedPath.Add( element );
            if (model[new PathInformation( splittedPath )] is null)
            {
               splittedPath.RemoveAt( splittedPath.Count - 1 );
               splittedPath.Add( new PathElement( element.Type == InspectionPlanEntity.Part ? InspectionPlanEntity.Characteristic : InspectionPlanEntity.Part, element.Value ) );
               if (model[new PathInformation( splittedPath )] is null)
               {
                  splittedPath.Clear();
                  break;
               }
            }
         }
         if (splittedPath.Count > 0)
            return new PathInformation( splittedPath );

         return path;
      }
   }
}
