/*
 * Drives the documents, various materials and information tabs by text commands on a started app,
 * checking the list rows, the PDF path each row opens and the unread flags in the two databases.
 * Every test calls Start first, so the tables come from the update run there; one test deletes a
 * PDF and relies on the next update to fetch it again.
 */
using System.IO;
using Xunit;

namespace MobileTechnician.Tests
{
    /// <summary>Tab 3 (product documents), the various materials of tab 2 and tab 5 (information).</summary>
    public class DocumentsTests : TabTests
    {
        /// <summary>
        /// Counts the rows whose UpdateFlag is not zero, that is the rows still unread; the table
        /// name is joined into the SQL as it stands, so it must be a table of that database.
        /// </summary>
        static int Unread(string db, string table) => TestApp.Scalar<int>(db, "select count(*) from " + table + " where UpdateFlag <> 0");

        [Fact]
        public void ProductDocumentsGoFromProductAndModelToThePdf()
        {
            Start();
            var screen = TestApp.Do("tab 3");
            // Rows drops the row numbers, so the array order is the order on screen.
            Assert.Equal(new[] { "RAC/PAC(Indoor unit)", "RAC/PAC(Outdoor unit)", "VRF(Indoor unit)", "ATW(Outdoor unit)" }, Rows(screen));

            // The models of both tables, found by their first letters.
            Assert.Equal(new[] { "RW-09A", "RW-12A", "RW-14B" }, Rows(TestApp.Do("tap 1")));
            // The filter matches leading letters without regard to case: "rw-0" keeps RW-09A and
            // drops RW-12A and RW-14B.
            screen = TestApp.Do("type entrySearch rw-0");
            Assert.Equal(new[] { "RW-09A" }, Rows(screen));

            // The common documents in their order, then the region's.
            screen = TestApp.Do("tap 2");
            Assert.Equal(new[] { "Installation manual(PDF)", "Operating manual(PDF)", "Declaration of conformity(PDF)" }, Rows(screen));
            screen = TestApp.Do("tap 4");
            // A PDF is shown in the web view by its path relative to the data folder, here the
            // region's folder.
            Assert.Contains("web cwvPdf: RegionProductMaterials/RPM_RW-09A_DOC.pdf", screen);
        }

        [Fact]
        public void AMissingPdfIsReportedAndTheNextUpdateFetchesItAgain()
        {
            Start();
            File.Delete(Path.Combine(TestApp.Data, "RegionProductMaterials", "RPM_RW-14B_IM.pdf"));

            // With the file gone, the app alerts instead of showing the PDF; the update on tab 1
            // then reports new data, and after its OK the same row opens the file again.
            var screen = TestApp.Do("tab 3", "tap 1", "tap 4", "tap 2");
            Assert.Contains("ALERT \"\": The PDF was not found.\\nDownload again", screen);

            TestApp.Do("answer OK", "tab 1");
            Assert.Contains("New data exists", TestApp.Do("tap btnUpdate"));
            TestApp.Do("answer OK");
            Assert.Contains("web cwvPdf: RegionProductMaterials/RPM_RW-14B_IM.pdf", TestApp.Do("tab 3", "tap 2"));
        }

        [Fact]
        public void VariousMaterialsListInTheirOrderAndOpen()
        {
            Start();
            var screen = TestApp.Do("tab 2", "tap 5");
            Assert.Equal(new[] { "Safety precautions(PDF)", "Refrigerant handling guide(PDF)", "Service tools list(PDF)", "F-gas regulation summary(PDF)", "Warranty terms (Europe)(PDF)" },
                Rows(screen));

            Assert.Contains("web cwvPdf: RegionVariousMaterials/RVM_FGAS.pdf", TestApp.Do("tap 4"));
        }

        [Fact]
        public void InformationMergesBothTablesByDateAndClearsTheUnreadBadge()
        {
            var screen = Start();
            // Before the tab is opened, its label carries the unread count, 5 here; once it is
            // opened, the label shows only the selection asterisks and neither table has an unread
            // row left.
            Assert.Contains("5 Information (5)", screen);

            // Android and English (or ALL) rows only, newest first.
            screen = TestApp.Do("tab 5");
            Assert.Equal(new[]
            {
                "4/5/2024 New documents for Europe | Installation manuals of the RW series were added to the Documents tab.",
                "4/1/2024 Welcome | The troubleshooting data for Europe and Japan is available.\\nUpdate the data from the Troubleshoot tab.",
                "4/1/2024 Europe data | The troubleshooting data for Europe is ready.",
                "3/20/2024 Server maintenance | The content server is unavailable on 2024/03/23 from 01:00 to 03:00 UTC.",
                "3/15/2024 Android update | Version 2.2 of the app is available.",
                "2/1/2024 Service hotline | +00 000 0000 000 (Mon-Fri 8:00-18:00)",
                "|",
            }, Rows(screen));
            Assert.Contains("*5 Information*", screen);
            Assert.Equal(0, Unread("iTech.db3", "Information"));
            Assert.Equal(0, Unread("iTechRegion.db3", "RegionInformation"));
        }
    }
}
