/*
 * Keeps TS rows in a local SQLite table keyed by TSID, error code type, error code and LED
 * display, and answers lookups by the full key, by TSID and type, or by TSID alone. Each method
 * opens its own connection through Globals.DBConn.ConnectionRegion and disposes it at the end of
 * its using block. InsertFromTsv turns tab-separated text into TsItem rows and passes each one to
 * SaveItem. SaveItem first asks GetItem whether the key exists and, if it does, has DeleteItem
 * remove the old row before inserting. DeleteItems clears all rows of one TSID, and exceptions are
 * rethrown unchanged to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SQLite;
using Xamarin.Forms;

namespace MobileTechnician
{
  /// <summary>TS</summary>
  [Table("Ts")]
  public class TsItem
  {
    /// <summary>TSID</summary>
    [PrimaryKey]
    [Column("TSID")]
    public string TSID { get; set; }

    /// <summary>エラー管理番号形態</summary>
    [PrimaryKey]
    [Column("ErrorCodeType")]
    public int ErrorCodeType { get; set; }

    /// <summary>エラー管理</summary>
    [PrimaryKey]
    [Column("ErrorCode")]
    public string ErrorCode { get; set; }

    /// <summary>LED表示</summary>
    [PrimaryKey]
    [Column("LEDDisplay")]
    public string LEDDisplay { get; set; }

    /// <summary>室内表示</summary>
    [Column("IndoorDisplay")]
    public int IndoorDisplay { get; set; }

    /// <summary>工事番号</summary>
    [Column("TSNo")]
    public string TSNo { get; set; }
  }

  /// <summary>TS</summary>
  class TsRepository
  {
    /// <summary>TSファイル名</summary>
    public static readonly string FileName = TsRepository.TableName + TsRepository.Extension;

    /// <summary>TSテーブル名</summary>
    public const string TableName = "Ts";

    /// <summary>TSファイル名の拡張子</summary>
    public const string Extension = ".tsv";

    /// <summary>
    /// TSデータを取得する
    /// </summary>
    /// <param name="tsid">TSID</param>
    /// <param name="errorCodeType">エラー管理番号形態</param>
    /// <param name="errorCode">エラー管理</param>
    /// <param name="ledDisplay">LED表示</param>
    /// <returns>取得結果</returns>
    public async Task<List<TsItem>> GetItem(string tsid, int errorCodeType, string errorCode, string ledDisplay)
    {
      try
      {
        using (var db = await Globals.DBConn.ConnectionRegion())
        {
          // All four key parts are compared with plain equality, so letter case matters here, and
          // an unmatched key returns an empty list.
          var list = db.Table<TsItem>().Where(m => m.TSID == tsid && m.ErrorCodeType == errorCodeType && m.ErrorCode == errorCode && m.LEDDisplay == ledDisplay).ToList();
          return list;
        }
      }
      catch (Exception e1)
      {
        throw e1;
      }
    }

    /// <summary>
    /// TSデータを取得する
    /// </summary>
    /// <param name="tsid">TSID</param>
    /// <param name="errorCodeType">エラー管理番号形態</param>
    /// <returns>取得結果</returns>
    public async Task<List<TsItem>> GetItemsToPicker(string tsid, int errorCodeType)
    {
      try
      {
        using (var db = await Globals.DBConn.ConnectionRegion())
        {
          // Filters on only two of the four key parts, so it returns every error code and LED
          // display row under that TSID and type.
          var list = db.Table<TsItem>().Where(m => m.TSID == tsid && m.ErrorCodeType == errorCodeType).ToList();
          return list;
        }
      }
      catch (Exception e1)
      {
        throw e1;
      }
    }

    /// <summary>
    /// エラー管理番号形態データを取得する
    /// </summary>
    /// <param name="tsid">TSID</param>
    /// <returns>取得結果</returns>
    public async Task<List<int>> GetErrorCodeTypeItems(string tsid)
    {
      try
      {
        using (var db = await Globals.DBConn.ConnectionRegion())
        {
          // Rows are loaded into memory first and then grouped by ErrorCodeType. The keys come out
          // in order of first appearance, so rows with types 2, 1, 2 yield [2, 1]. An unknown TSID
          // gives an empty list.
          return db.Table<TsItem>().Where(m => m.TSID == tsid).ToList().GroupBy(x => x.ErrorCodeType).Select(x => x.Key).ToList();
        }
      }
      catch (Exception e1)
      {
        throw e1;
      }
    }

    /// <summary>
    /// TSデータを保存する
    /// </summary>
    /// <param name="item">登録データ</param>
    /// <returns>可否</returns>
    public async Task<int> SaveItem(TsItem item)
    {
      int result = 0;
      try
      {
        // A new key is inserted directly. An existing key is deleted first so that the insert
        // replaces it; the Insert result, the number of rows added, is returned.
        if (0 == (await GetItem(item.TSID, item.ErrorCodeType, item.ErrorCode, item.LEDDisplay)).Count())
        {
          using (var db = await Globals.DBConn.ConnectionRegion())
          {
            result = db.Insert(item);
          }
        }
        else
        {
          // DeleteItem acts only when its own lookup finds exactly one row; the Insert below runs
          // either way.
          await DeleteItem(item);
          using (var db = await Globals.DBConn.ConnectionRegion())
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
    /// TSデータを削除する
    /// </summary>
    /// <param name="item">削除データ</param>
    /// <returns>可否</returns>
    public async Task<int> DeleteItem(TsItem item)
    {
      int result = 0;
      try
      {
        // Deletes only on exactly one match, so zero or several matches leave the table unchanged
        // and return 0.
        if (1 == (await GetItem(item.TSID, item.ErrorCodeType, item.ErrorCode, item.LEDDisplay)).Count())
        {
          using (var db = await Globals.DBConn.ConnectionRegion())
          {
            string sqlCommand = "delete from Ts where TSID = ? and ErrorCodeType = ? and ErrorCode = ? and LEDDisplay = ? ";
            // The parameter order must follow the placeholders in the statement: TSID,
            // ErrorCodeType, ErrorCode, LEDDisplay.
            List<object> paramList = new List<object>() { item.TSID, item.ErrorCodeType, item.ErrorCode, item.LEDDisplay };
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

    /// <summary>
    /// TSデータを削除する
    /// </summary>
    /// <param name="tsid">TSID</param>
    public async Task DeleteItems(string tsid)
    {
      try
      {
        using (var db = await Globals.DBConn.ConnectionRegion())
        {
          // Removes every row for the TSID without a prior lookup. An unknown TSID simply deletes
          // nothing, and the affected-row count is discarded.
          string sqlCommand = "delete from Ts where TSID = ?";
          db.Execute(sqlCommand, tsid);
        }
      }
      catch (Exception e1)
      {
        throw e1;
      }
    }

    /// <summary>
    /// ダウンロードしたTSVファイルを読み込んで、TSテーブルに登録する
    /// </summary>
    /// <param name="saveddata">DBに登録する内容。</param>
    public async Task InsertFromTsv(string saveddata)
    {
      try
      {
        // StringSplitOptions.None keeps empty entries, such as the one after a final line break,
        // and the check below skips them.
        string[] lines = saveddata.Split(Globals.ReturnChar, StringSplitOptions.None);

        foreach (string line in lines)
        {
          if (string.IsNullOrEmpty(line))
          {
            continue;
          }
          // A line needs six columns in the order TSID, ErrorCodeType, ErrorCode, LEDDisplay,
          // IndoorDisplay, TSNo. For example "X\t3\tE\tL\t0\tN" gives ErrorCodeType 3 and
          // IndoorDisplay 0. A non-numeric second or fifth column throws FormatException, and a
          // short line throws IndexOutOfRangeException.
          string[] words = line.Split(Globals.TabChar);

          TsItem item = new TsItem()
          {
            TSID = words[0],
            ErrorCodeType = int.Parse(words[1]),
            ErrorCode = words[2],
            LEDDisplay = words[3],
            IndoorDisplay = int.Parse(words[4]),
            TSNo = words[5],
          };

          // Each row is saved before the next line is read, so a failure part-way leaves the
          // earlier rows in the table.
          await SaveItem(item);
        }
      }
      catch (Exception e1)
      {
        throw e1;
      }
    }

    /// <summary>
    /// エラー管理番号形態データ
    /// </summary>
    public sealed class ItemErrorCodeType
    {
      /// <summary>エラー管理番号形態</summary>
      public int ErrorCodeType { get; set; }
    }
  }
}
