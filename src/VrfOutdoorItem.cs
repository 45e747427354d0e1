using SQLite;
using Xamarin.Forms;

namespace MobileTechnician
{
  /// <summary>室内室外ユニット</summary>
  [Table("VrfOutdoor")]
  public class VrfOutdoorItem
  {
    /// <summary>室外機</summary>
    [Column("OutdoorModelName")]
    [PrimaryKey]
    public string OutdoorModelName { get; set; }

    /// <summary>VRF型式</summary>
    [Column("VrfID")]
    public string VrfID { get; set; }
  }
}
