/*
 * Maps one row of the ErrorCodeType table. The repository identifies a row by ProductType,
 * ErrorCodeType and ErrorType together, and each row also carries a sort number and an image name.
 * In the delete SQL, the enums are compared as their integer values.
 */
using SQLite;

namespace MobileTechnician
{
    /// <summary>
    /// エラー種類データベースのモデル
    /// </summary>
    [Table("ErrorCodeType")]
    public class ErrorCodeTypeItem
    {
        [PrimaryKey]
        [Column("ProductType")]
        public Globals.ProductType ProductType
        {
            set; get;
        }

        [PrimaryKey]
        [Column("ErrorCodeType")]
        public int ErrorCodeType
        {
            set; get;
        }

        [PrimaryKey]
        [Column("ErrorType")]
        public ErrorTypeID ErrorType
        {
            set; get;
        }

        /// <summary>
        /// Read from the fourth field of each TSV line.
        /// </summary>
        [Column("ErrorTypeSortNo")]
        public int ErrorTypeSortNo
        {
            set; get;
        }

        [Column("ErrorTypeImage")]
        public string ErrorTypeImage
        {
            set; get;
        }

    }
}
