/*
 * Mutable counters for an import run: totals of parts and characteristics, plus how many parts,
 * characteristics, measurements and values were added or updated.
 */
namespace Zenlelio.WELVIREL.PiWeb.QdbImage
{
	public class ImportStatistics
	{
		public int TotalPartCount { get; set; }
		public int TotalCharacteristicCount { get; set; }
		public int AddedPartCount { get; set; }
		public int AddedCharacteristicCount { get; set; }
		public int UpdatedPartCount { get; set; }
		public int UpdatedCharacteristicCount { get; set; }
		public int AddedMeasurementCount { get; set; }
		public int UpdatedMeasurementCount { get; set; }
		public int AddedValueCount { get; set; }
		public int UpdatedValueCount { get; set; }
	}
}
