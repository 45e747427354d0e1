/*
 * Maps the InitialData table: one row per downloaded file, keyed by DownloadFileName, with its
 * download and unzip dates kept as strings.
 */
using System.IO.Compression;

using Xamarin.Forms;
using PCLStorage;

using SQLite;

namespace MobileTechnician
{
    // InitialData
    [Table("InitialData")]
    public class InitialDataItem
    {
        [PrimaryKey]
        [Column("DownloadFileName")]
        public string DownloadFileName { get; set; }

        [Column("DownloadDate")]
        public string DownloadDate { get; set; }

        [Column("UnzipDate")]
        public string UnzipDate { get; set; }
    }
}
