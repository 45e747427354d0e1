/*
 * Maps a row of the ModelAtw table: ModelName and OutdoorModelName are both marked as key columns,
 * and OutdoorUnitType and TSID are plain columns.
 */
using SQLite;

namespace MobileTechnician
{
    [Table("ModelAtw")]
    public class ModelAtwItem
    {
        [Column("ModelName"), PrimaryKey]
        public string ModelName { get; set; }
        [Column("OutdoorModelName"), PrimaryKey]
        public string OutdoorModelName { get; set; }
        [Column("OutdoorUnitType")]
        public AtwOutdoorUnitType OutdoorUnitType { get; set; }
        [Column("TSID")]
        public string TSID { get; set; }
    }
}
