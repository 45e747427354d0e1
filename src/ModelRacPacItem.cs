using SQLite;


namespace MobileTechnician
{
    /// <summary>
    /// モデルテーブル
    /// </summary>
    [Table("ModelRacPac")]
    public class ModelRacPacItem
    {
        /// <summary>
        /// モデル名
        /// </summary>
        [PrimaryKey, Column("ModelName")]
        public string ModelName { get; set; }

        /// <summary>
        /// RAC型
        /// </summary>
        [PrimaryKey, Column("OutdoorModelName")]
        public string OutdoorModelName { get; set; }

        /// <summary>
        /// RACType型
        /// </summary>
        [Column("ModelType")]
        public IndoorModelType ModelType { get; set; }

        /// <summary>
        /// TSID
        /// </summary>
        [Column("TSID")]
        public string TSID { get; set; }

        /// <summary>
        /// 登録順
        /// </summary>
        [Column("OldSerial")]
        public int OldSerial { get; set; }

    }
}
