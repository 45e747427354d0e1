/*
 * Downloads an advertisement XML file and selects the first ad that can be shown. ReadXML
 * validates and rewrites the URL, checks the network, downloads the file to local storage, and
 * streams it into AdXmlData entries, each closed by its Enable element. Each entry is then checked
 * in document order by AdDisplayCheck; the entry is stored in the static UseAdData, and checking
 * stops at the first entry that returns Enable. The outcome is reported as an
 * XMLLoaderReturnValue, and any exception maps to Exception.
 */
using PCLStorage;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Xml;
using Xamarin.Forms;

namespace MobileTechnician
{
    //-----------------------------------------------------
    // Adデータ
    //-----------------------------------------------------
    public class AdXmlData
    {
        /// <summary>
        /// This holds the full image URL: the rewritten server URL with the file name from the XML
        /// appended.
        /// </summary>
        public String ServerImageFileName { get; set; }
        public String StartYear { get; set; }
        public String StartMonth { get; set; }
        public String StartDay { get; set; }
        public String EndYear { get; set; }
        public String EndMonth { get; set; }
        public String EndDay { get; set; }
        public String LinkURL { get; set; }
        public String Enable { get; set; }
        /// <summary>
        /// Set only by ReadXML, from the result of AdDisplayCheck.
        /// </summary>
        public XMLLoaderReturnValue Status { get; set; }

        /// <summary>
        /// Every field starts as an empty string, so an element absent from the XML leaves ""
        /// rather than null. Empty date parts then fail to parse and fall back to an open start or
        /// end.
        /// </summary>
        public AdXmlData()
        {
            ServerImageFileName = "";
            StartYear = "";
            StartMonth = "";
            StartDay = "";
            EndYear = "";
            EndMonth = "";
            EndDay = "";
            LinkURL = "";
            Enable = "";
        }
    }
    //-----------------------------------------------------
    // XMLファイルの読み込み
    //-----------------------------------------------------
    public class XMLLoader
    {
        /// <summary>
        /// Shared static state that is overwritten for each entry checked, so after ReadXML it
        /// holds the chosen ad or, when none is enabled, the last entry checked.
        /// </summary>
        public static AdXmlData UseAdData = new AdXmlData();

        //-----------------------------------------------------------
        // Advertisementファイルの読み込み
        //-----------------------------------------------------------
        public async Task<XMLLoaderReturnValue> ReadXML(String ServerURL)
        {
            try
            {
                if (String.IsNullOrEmpty(ServerURL)) { return XMLLoaderReturnValue.UrlNull; }
                // The content base URL setting stands in for "https://", as in AwsUtility.S3Download.
                if (ServerURL.StartsWith("https://")) { ServerURL = Globals.ContentBaseUrl + ServerURL.Substring("https://".Length); }

                Boolean isWifi;
                // The download is skipped when the phone is offline.
                Boolean IsNetwork = DependencyService.Get<IGetNetworkInfo>().IsOnline(out isWifi);
                // The offline check happens before any folder or download work.
                if(!IsNetwork) { return XMLLoaderReturnValue.NetworkOff; }

                XmlReaderSettings readerSettings = new XmlReaderSettings();
                // DTD declarations in the file are skipped rather than processed.
                readerSettings.DtdProcessing = DtdProcessing.Ignore;

                List<AdXmlData> adList = new List<AdXmlData>();

                IFolder downloadFolder = await FileSystem.Current.GetFolderFromPathAsync
                    (FileSystem.Current.LocalStorage.Path, new System.Threading.CancellationToken());

                // Awsからダウンロードして読み込む
                Boolean downloaded = await AwsUtility.WebDownload(ServerURL, "Advertisement.xml", downloadFolder, String.Empty);
                if (!downloaded) { return XMLLoaderReturnValue.DownloadFiluar; }
                // The file is reopened by the same name from the folder that WebDownload wrote to.
                using (System.IO.Stream s = await (await downloadFolder.GetFileAsync("Advertisement.xml")).OpenAsync(PCLStorage.FileAccess.Read))
                {
                    using (XmlReader reader = XmlReader.Create(s, readerSettings))
                    {
                        Boolean adComplete = false;
                        AdXmlData addata = new AdXmlData();

                        // At each element start, one extra Read moves to the next node and takes
                        // its Value. For example, <StartDay>5</StartDay> yields "5", while an
                        // empty element yields the end tag's empty Value.
                        while (reader.Read())
                        {
                            // ノードの種類がスタート
                            if (reader.NodeType == XmlNodeType.Element)
                            {
                                switch (reader.Name)
                                {
                                    case "ImageFileName":
                                        if (reader.Read()) { addata.ServerImageFileName = ServerURL + reader.Value; }
                                        break;

                                    case "StartYear":
                                        if (reader.Read()) { addata.StartYear = reader.Value; }
                                        break;

                                    case "StartMonth":
                                        if (reader.Read()) { addata.StartMonth = reader.Value; }
                                        break;

                                    case "StartDay":
                                        if (reader.Read()) { addata.StartDay = reader.Value; }
                                        break;

                                    case "EndYear":
                                        if (reader.Read()) { addata.EndYear = reader.Value; }
                                        break;

                                    case "EndMonth":
                                        if (reader.Read()) { addata.EndMonth = reader.Value; }
                                        break;

                                    case "EndDay":
                                        if (reader.Read()) { addata.EndDay = reader.Value; }
                                        break;

                                    case "LinkURL":
                                        if (reader.Read()) { addata.LinkURL = reader.Value; }
                                        break;

                                    case "Enable":
                                        // The Enable element closes an entry. Fields read after
                                        // the last Enable are never added to the list, and a field
                                        // repeated before Enable overwrites the earlier value.
                                        if (reader.Read()) { addata.Enable = reader.Value; adComplete = true; }
                                        break;
                                }

                                if (adComplete)
                                {
                                    adComplete = false;
                                    adList.Add(addata);         // リストに格納
                                    // A fresh object is created, so the entry already in the list
                                    // is not changed by later fields.
                                    addata = new AdXmlData();   // 別ツアイテム読み込むため作り直す
                                }
                            }
                        }
                    }
                }

                // Entries are checked in file order, so an earlier displayable ad wins over later
                // ones.
                foreach (var data in adList)
                {
                    // Startは全て日付が入っているか？
                    // Endは全て日付が入っているか？
                    data.Status = await AdDisplayCheck(data);
                    // UseAdData is assigned before the status test, so it ends up holding
                    // whichever entry was checked last.
                    UseAdData = data;

                    if (data.Status == XMLLoaderReturnValue.Enable)
                    {
                        return XMLLoaderReturnValue.Enable;
                    }
                }
                // Disable is also returned when the file contained no complete entries.
                return XMLLoaderReturnValue.Disable;
            }
            catch (Exception)
            {
                return XMLLoaderReturnValue.Exception;
            }
        }

        /// <summary>
        /// Checks run in a fixed order: an image name must be present, Enable must not be "0",
        /// today must fall inside the date window, and finally the image URL must answer with a
        /// success status.
        /// </summary>
        private async Task<XMLLoaderReturnValue> AdDisplayCheck(AdXmlData data)
        {
            // Imageがなし
            if (String.IsNullOrEmpty(data.ServerImageFileName)) { return XMLLoaderReturnValue.Disable; }

            // 表示しない
            if (data.Enable == "0") { return XMLLoaderReturnValue.Disable; }

            // 日付チェック
            DateTime dtStart;
            // The parts are joined as in "2021/5/1" and parsed with the current culture. If
            // parsing fails, for example because a part is missing, the start becomes MinValue, so
            // the ad has no start limit.
            if (!DateTime.TryParse(data.StartYear + "/" + data.StartMonth + "/" + data.StartDay, out dtStart))
            {
                dtStart = DateTime.MinValue;
            }
            DateTime dtEnd;
            // The end is inclusive through 23:59:59 of the end day. An unparsable end becomes
            // MaxValue, so the ad has no end limit.
            if (!DateTime.TryParse(data.EndYear + "/" + data.EndMonth + "/" + data.EndDay + " 23:59:59", out dtEnd))
            {
                dtEnd = DateTime.MaxValue;
            }
            // 日付センション以内
            if ((dtStart <= DateTime.Now) && (dtEnd >= DateTime.Now))
            {
                // The image is fetched on a worker thread. A success status gives Enable and any
                // other status gives ImageNull, while network exceptions reach ReadXML's catch and
                // become Exception.
                return await Task.Run(async () =>
                {
                    using (HttpClient hc = new HttpClient())
                    {
                        var result = await hc.GetAsync(data.ServerImageFileName);

                        return (result.IsSuccessStatusCode) ? XMLLoaderReturnValue.Enable : XMLLoaderReturnValue.ImageNull;
                    }
                });
            }

            // 日付センションから外れてる
            return XMLLoaderReturnValue.OutOfPeriod;
        }
    }
}
