/*
 * Keeps a list of materials keyed by file ID and language code, with a sort order and a display
 * name, in a local SQLite table. Unlike the region-based repositories, every method here opens its
 * connection through Globals.DBConn.ConnectionCommon and disposes it before returning.
 * InsertFromTsv parses tab-separated text and hands each row to SaveItem. SaveItem replaces an
 * existing key by calling DeleteItem before inserting. FileName joins the table name with a .zip
 * extension, while InsertFromTsv receives text that has already been read. Exceptions are rethrown
 * to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using PCLStorage;
using SQLite;
using Xamarin.Forms;

namespace MobileTechnician
{
  /// <summary>各種資料</summary>
  [Table("VariousMaterials")]
  public class VariousMaterialsItem
  {
    /// <summary>内容ファイルID</summary>
    [PrimaryKey]
    [Column("PdfFileName")]
    public string PdfFileName { get; set; }

    /// <summary>表示言語</summary>
    [PrimaryKey]
    [Column("LanguageCode")]
    public string LanguageCode { get; set; }

    /// <summary>表示順序</summary>
    [Column("SortOrder")]
    public int SortOrder { get; set; }

    /// <summary>資料名</summary>
    [Column("MaterialName")]
    public string MaterialName { get; set; }
  }

  /// <summary>各種資料を操作するクラス</summary>
  class VariousMaterialsRepository
  {
    /// <summary>各種資料ファイル名</summary>
    public static readonly string FileName = VariousMaterialsRepository.TableName + VariousMaterialsRepository.Extension;

    /// <summary>各種資料テーブル名</summary>
    public const string TableName = "VariousMaterials";

    /// <summary>各種資料ファイル名の拡張子</summary>
    public const string Extension = ".zip";

    /// <summary>
    /// 各種資料データを取得する
    /// </summary>
    /// <param name="pdfFileName">内容ファイルID</param>
    /// <param name="languageCode">表示言語</param>
    /// <returns>取得結果</returns>
    public async Task<List<VariousMaterialsItem>> GetItem(string pdfFileName, string languageCode)
    {
      try
      {
        using (var db = await Globals.DBConn.ConnectionCommon())
        {
          // Both key parts are compared exactly, and a missing key yields an empty list.
          var list = db.Table<VariousMaterialsItem>().Where(m => m.PdfFileName == pdfFileName && m.LanguageCode == languageCode).ToList();
          return list;
        }
      }
      catch (Exception e1)
      {
        throw e1;
      }
    }

    /// <summary>
    /// 各種資料データを取得する
    /// </summary>
    /// <param name="languageCode">表示言語</param>
    /// <returns>取得結果</returns>
    public async Task<List<VariousMaterialsItem>> GetItems(string languageCode)
    {
      try
      {
        using (var db = await Globals.DBConn.ConnectionCommon())
        {
          // Results are sorted by SortOrder ascending, so rows with orders 3, 1, 2 come back as 1,
          // 2, 3. Rows with equal SortOrder have no order set by this query.
          var list = db.Table<VariousMaterialsItem>().Where(m => m.LanguageCode == languageCode).OrderBy(m => m.SortOrder).ToList();
          return list;
        }
      }
      catch (Exception e1)
      {
        throw e1;
      }
    }

    /// <summary>
    /// 各種資料データを保存する
    /// </summary>
    /// <param name="item">登録データ</param>
    /// <returns>可否</returns>
    public async Task<int> SaveItem(VariousMaterialsItem item)
    {
      int result = 0;
      try
      {
        // An empty lookup inserts the item directly; an existing key is deleted first so the
        // insert replaces it. The number of rows inserted is returned.
        if (0 == (await GetItem(item.PdfFileName, item.LanguageCode)).Count())
        {
          using (var db = await Globals.DBConn.ConnectionCommon())
          {
            result = db.Insert(item);
          }
        }
        else
        {
          // DeleteItem acts only when its lookup finds exactly one row; the Insert below runs
          // either way.
          await DeleteItem(item);
          using (var db = await Globals.DBConn.ConnectionCommon())
          {
            result = db.Insert(item);
          }
        }
        return result;
      }
      catch (Exception e1)
      {
        throw e1;
      }
    }

    /// <summary>
    /// 各種資料データを削除する
    /// </summary>
    /// <param name="item">削除データ</param>
    /// <returns>可否</returns>
    public async Task<int> DeleteItem(VariousMaterialsItem item)
    {
      int result = 0;
      try
      {
        // Zero or several matches skip the delete and return 0; otherwise the result is the number
        // of rows the statement removed.
        if (1 == (await GetItem(item.PdfFileName, item.LanguageCode)).Count())
        {
          using (var db = await Globals.DBConn.ConnectionCommon())
          {
            string sqlCommand = "delete from VariousMaterials where PdfFileName = ? and LanguageCode = ? ";
            List<object> paramList = new List<object>() { item.PdfFileName, item.LanguageCode };
            result = db.Execute(sqlCommand, paramList.ToArray());
          }
        }

        return result;
      }
      catch (Exception e1)
      {
        throw e1;
      }
    }

    /// <summary>各種資料テーブルを削除する</summary>
    public async Task DeleteItemAll()
    {
      try
      {
        using (var db = await Globals.DBConn.ConnectionCommon())
        {
          // Clears every row for all languages.
          db.DeleteAll<VariousMaterialsItem>();
        }
      }
      catch (Exception e1)
      {
        throw e1;
      }
    }

    /// <summary>
    /// ダウンロードしたTSVファイルを読み込んで、各種資料テーブルに登録する
    /// </summary>
    /// <param name="saveddata">DBに登録する内容。</param>
    public async Task InsertFromTsv(string saveddata)
    {
      try
      {
        // StringSplitOptions.None keeps empty entries, such as one after a trailing line break,
        // and the check below skips them.
        string[] lines = saveddata.Split(Globals.ReturnChar, StringSplitOptions.None);

        foreach (string line in lines)
        {
          if (string.IsNullOrEmpty(line))
          {
            continue;
          }
          // Four positional columns are read: PdfFileName, LanguageCode, SortOrder, MaterialName.
          // For example "F\tL\t2\tN" gives SortOrder 2. A non-numeric third column throws
          // FormatException, and a shorter line throws IndexOutOfRangeException.
          string[] words = line.Split(Globals.TabChar);
          VariousMaterialsItem item = new VariousMaterialsItem()
          {
            PdfFileName = words[0],
            LanguageCode = words[1],
            SortOrder = int.Parse(words[2]),
            MaterialName = words[3],
          };

          // Each row is saved before the next line is parsed, so rows from lines before a failure
          // remain in the table.
          await SaveItem(item);
        }
      }
      catch (Exception e1)
      {
        throw e1;
      }
    }
  }
}
