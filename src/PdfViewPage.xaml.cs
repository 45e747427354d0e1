/*
 * Shows a PDF whose path is read from Globals.ViewPdfFileFullPath in the cwvPdf view, with a
 * localized Back toolbar item that closes the modal page. OnAppearing re-applies the toolbar text
 * only when the global language code differs from the one last applied. CheckPdfFile checks the
 * local root folder and the PDF and returns an empty string when the file is there, or else a
 * two-line localized message. When the root or the file is missing, DbCheckUpdateAsync writes a
 * 1900-01-01 update date for the given table before returning that message.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MobileTechnician.Resx;
using PCLStorage;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MobileTechnician
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PdfViewPage : ContentPage
    {
        //==============================================================
        // 初期化
        //==============================================================
        private string useLanguageCode;
#pragma warning restore 169

        public PdfViewPage()
        {
            InitializeComponent();
            BackgroundColor = Color.FromHex("#1450b3");
            NavigationPage.SetBackButtonTitle(this, "");

            // ナビゲーションバーの設定
            ToolbarItems.Add(new ToolbarItem()
            {
                Text = AppResources.Back,
                Priority = -1,
                Command = new Command(BtnBackOnClicked)
            });

            // The path is read once, at construction, so a later change to
            // Globals.ViewPdfFileFullPath needs a new page instance.
            cwvPdf.Uri = Globals.ViewPdfFileFullPath;
            cwvPdf.BackgroundColor = Color.FromHex("#1450b3");
        }


        /// <summary>
        /// useLanguageCode starts as null, so the first appearance applies the text unless
        /// Globals.UseLanguageCode is itself null; later appearances skip the work while the
        /// language is unchanged.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // テキスト設定
            if (useLanguageCode != Globals.UseLanguageCode)
            {
                useLanguageCode = Globals.UseLanguageCode;
                SetControlText();
            }
        }

        //==========
        // 戻るボタン制御
        //==========
        private async void BtnBackOnClicked()
        {
            // Pops from the modal stack, so this page is expected to be shown with PushModalAsync
            // rather than PushAsync.
            await Navigation.PopModalAsync();
        }


        //==============================================================
        // 言語対応処理
        //==============================================================
        private void SetControlText()
        {
            // ナビゲーションバーの設定
            ToolbarItems.ElementAt(0).Text = AppResources.Back;
        }



        //==============================================================
        // PDFファイル存在チェック
        //==============================================================
        public async Task<string> CheckPdfFile(string masterTableName)
        {
            try
            {
                // ルートフォルダ取得
                var localStorage = AwsUtility.GetLocalRootFolder();

                // ルートフォルダ取得エラー
                if (string.IsNullOrEmpty(localStorage))
                {
                    // An empty root is first explained by the external storage state, when that
                    // storage is in use.
                    if (Globals.UseExternalStorage)
                    {
                        if (DependencyService.Get<IExternalStorage>().HasExternalStarage() != Globals.ExternalStorageStatus.CanUse)
                        {
                            // Returns the SD-card message without touching the update records;
                            // ReturnChar[0] joins the two message parts.
                            return AppResources.Sd_Not_Found + Globals.ReturnChar[0] + AppResources.Insert_Sd_Card;
                        }
                    }
                    // With a usable or unused external storage, a missing root is handled the same
                    // way as a missing PDF.
                    return await DbCheckUpdateAsync(masterTableName);
                }

                // PDFファイルチェック
                var folder = await FileSystem.Current.GetFolderFromPathAsync(localStorage);
                if (await folder.CheckExistsAsync(Globals.ViewPdfFileFullPath) == ExistenceCheckResult.NotFound)
                {
                    return await DbCheckUpdateAsync(masterTableName);
                }
                // An empty string means the PDF exists; every failure path returns a non-empty
                // message.
                return String.Empty;
            }
            catch (Exception ex)
            {
                // Any exception is recorded as File_Not_Found in the shared Globals.AppException,
                // and the missing-PDF message is returned without resetting any update date.
                Globals.AppException.ExCode = Globals.ExceptionCode.File_Not_Found;
                Globals.AppException.Ex = ex;
                return AppResources.Not_Found_PDF + Globals.ReturnChar[0] + AppResources.Download_Again;
            }
        }


        // DB更新チェック関数
        private async Task<string> DbCheckUpdateAsync(string masterTableName)
        {
            // 更新日時を初期化（再ダウンロードさせるため）
            if (DbCheckRepository.DbCheckList.ContainsKey(masterTableName))
            {
                // DbCheckList is checked first, so a table name found in both lists only has its
                // DbCheckItem reset.
                var dbItem = new DbCheckItem()
                {
                    TableName = masterTableName,
                    UpdateDate = Globals.DateTimeToSQLiteText(new DateTime(1900, 1, 1, 0, 0, 0)),
                };
                var rep = new DbCheckRepository();
                await rep.SaveItem(dbItem);

                return AppResources.Not_Found_PDF + Globals.ReturnChar[0] + AppResources.Download_Again;
            }
            else if (RegionDbCheckRepository.DbCheckList.ContainsKey(masterTableName))
            {
                var dbItem = new RegionDbCheckItem()
                {
                    TableName = masterTableName,
                    UpdateDate = Globals.DateTimeToSQLiteText(new DateTime(1900, 1, 1, 0, 0, 0)),
                };
                var rep = new RegionDbCheckRepository();
                await rep.SaveItem(dbItem);

                return AppResources.Not_Found_PDF + Globals.ReturnChar[0] + AppResources.Download_Again;
            }

            // A table name found in neither list saves nothing but still returns the same message.
            return AppResources.Not_Found_PDF + Globals.ReturnChar[0] + AppResources.Download_Again;
        }
    }
}
