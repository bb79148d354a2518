using System;

namespace Zenlelio.WELVIREL.PiWeb.QdbImage {
  /// <summary>
  /// Class for export options.
  /// </summary>
  public sealed class BackupOptions {
    /// <summary>
    /// Initializes a new instance of the <see cref="BackupOptions"/> class.
    /// </summary>
    public BackupOptions() {
      // The empty string marks "no target chosen"; it is never null after construction, so callers
      // can test its length without a null check.
      this.FileName = "";
      // Every include flag starts true, so a default instance backs up everything.
      // ExportRelativePaths is not set here and keeps the bool default of false, meaning absolute
      // paths.
      this.IncludeMeasurements = true;
      // The three raw data flags are independent; each one can be switched off alone.
      this.IncludeInspectionPlanRawData = true;
      this.IncludeMeasurementRawData = true;
      this.IncludeMeasurementValueRawData = true;
    }

    /// <summary>
    /// Target file that will be exported.
    /// </summary>
    public string FileName { get; set; }

    /// <summary>
    /// Flag whether to include measurements.
    /// </summary>
    public bool IncludeMeasurements { get; set; }

    /// <summary>
    /// Only include measurements that are storable after this date. (null for no limit)
    /// </summary>
    public DateTime? MeasurementStartTime { get; set; }

    /// <summary>
    /// Only include measurements that are storable before this date. (null for no limit)
    /// </summary>
    public DateTime? MeasurementEndTime { get; set; }

    /// <summary>
    /// Flag whether to include inspection plan raw data.
    /// </summary>
    public bool IncludeInspectionPlanRawData { get; set; }

    /// <summary>
    /// Flag whether to include measurement raw data.
    /// </summary>
    public bool IncludeMeasurementRawData { get; set; }

    /// <summary>
    /// Flag whether to include measurement value raw data.
    /// </summary>
    public bool IncludeMeasurementValueRawData { get; set; }

    /// <summary>
    /// Flag to determine if the files are exported with absolute file paths or relative in the qdb.
    /// </summary>
    public bool ExportRelativePaths { get; set; }
  }
}
