/*
 * Declares an empty ViewCell subclass and CustomCellData, a property bag that list pages fill and
 * set as a BindingContext. Each CustomCellData describes one row: a title with its own font size,
 * body text, and further optional fields.
 */
using Xamarin.Forms;

namespace MobileTechnician
{
    //-----------------------------------------------------
    // CustomCellListview
    //-----------------------------------------------------
    public class CustomCellListView : ViewCell
    {
        public CustomCellListView()
        {
        }
    }

    //-----------------------------------------------------
    // CustomCellDate
    //-----------------------------------------------------
    internal class CustomCellData
    {
        public string Image { get; set; }
        public string Title { get; set; }
        public string Contents    { get; set; }
        /// <summary>
        /// The font size is stored on each row, so rows in one list can carry different title
        /// sizes.
        /// </summary>
        public double TitleFontSize { get; set; }
        public string SubTitle { get; set; }
        public double SubTitleFontSize { get; set; }
        public string Disc    { get; set; }
        public string Tag     { get; set; }
        public int    Index   { get; set; }
    }
}
