using SQLite;

namespace MobileTechnician {
	/// <summary>
	/// 機種チェックテーブルのデータ構造を定義します。
	/// </summary>
	[Table("ModelCheck")]
	class ModelCheckItem {
		///<summary>
		/// 製品形式(PK)
		/// </summary>
		[Indexed(Name = "ModelCheckKey", Order = 1, Unique = true), Column("ProductType")]
		public Globals.ProductType ProductType { get; set; }

		///<summary>
		/// キー1 ME：管理番号 ME：ページNo LE：日付
		/// </summary>
		[Indexed(Name = "ModelCheckKey", Order = 2, Unique = true), Column("Key1")]
		public string Key1 { get; set; }

		///<summary>
		/// キー2 ME：TSID LE：機種名
		/// </summary>
		[Indexed(Name = "ModelCheckKey", Order = 3, Unique = true), Column("Key2")]
		public string Key2 { get; set; }

		///<summary>
		/// ME：TSID LE：機種名	
		/// </summary>
		[Column("TSID")]
		public string TSID { get; set; }

		///<summary>
		/// 削除フラグ
		/// </summary>
		[Column("DeleteFlag")]
		public int DeleteFlag { get; set; }

		///<summary>
		/// 更新フラグ
		/// </summary>
		[Column("UpdateFlag")]
		public int UpdateFlag { get; set; }

		///<summary>
		/// 更新日時
		/// </summary>
		[Column("UpdateDate")]
		public string UpdateDate { get; set; }
	}
}
