/*
 * Maps rows of the SQLite table CCPACountry. Each row holds a country code and a state code, and
 * both are marked as primary key columns.
 */
using SQLite;

namespace MobileTechnician
{
	[Table ("CCPACountry")]
	public class CCPACountryItem
	{
		/// <summary>
		/// 国コード
		/// </summary>
		[PrimaryKey, Column ("CountryCode")]
		public string CountryCode { get; set; }
		/// <summary>
		/// 州コード
		/// </summary>
		[PrimaryKey, Column ("State")]
		public string State { get; set; }
	}

}
