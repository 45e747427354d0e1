/*
 * Stores TS names in a local SQLite table keyed by TSID and TS number, and reads them back for one
 * number or for a set of numbers. Each method opens and disposes its own connection from
 * Globals.DBConn.ConnectionRegion. InsertFromTsv parses tab-separated text into TsNameItem rows
 * and sends each to SaveItem. SaveItem replaces an existing key by calling DeleteItem and then
 * inserting. DeleteItems removes all names of one TSID, and every exception is rethrown to the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SQLite;
using Xamarin.Forms;

namespace MobileTechnician
{
  /// <summary>TS名称</summary>
  [Table("TsName")]
  public class TsNameItem
  {
    /// <summary>TSID</summary>
    [PrimaryKey]
    [Column("TSID")]
    public string TSID { get; set; }

    /// <summary>TS No.</summary>
    [PrimaryKey]
    [Column("TSNumber")]
    public int TSNumber { get; set; }

    /// <summary>TS名</summary>
    [Column("TSName")]
    public string TSName { get; set; }
  }

  /// <summary>TS名称</summary>
  class TsNameRepository
  {
    /// <summary>TSファイル名</summary>
    public static readonly string FileName = TsNameRepository.TableName + TsNameRepository.Extension;

    /// <summary>TSテーブル名</summary>
    public const string TableName = "TsName";

    /// <summary>TSファイル名の拡張子</summary>
    public const string Extension = ".tsv";

    /// <summary>
    /// TS名称データを取得する
    /// </summary>
    /// <param name="tsid">TSID</param>
    /// <param name="tsNo">TS No.</param>
    /// <returns>取得結果</returns>
    public async Task<List<TsNameItem>> GetItem(string tsid, int tsNo)
    {
      try
      {
        using (var db = await Globals.DBConn.ConnectionRegion())
        {
          // Matches both key parts exactly and returns an empty list when nothing matches.
          var list = db.Table<TsNameItem>().Where(m => m.TSID == tsid && m.TSNumber == tsNo).ToList();
          return list;
        }
      }
      catch (Exception e1)
      {
        throw e1;
      }
    }

    /// <summary>
    /// TS名称データを取得する
    /// </summary>
    /// <param name="tsid">TSID</param>
    /// <param name="tsNos">TS No.の一覧</param>
    /// <returns>取得結果</returns>
    public async Task<List<TsNameItem>> GetItems(string tsid, int[] tsNos)
    {
      try
      {
        using (var db = await Globals.DBConn.ConnectionRegion())
        {
          // One placeholder is emitted per number, so tsNos {3, 5} produce "TSNumber in (?,?)" and
          // the parameters become [tsid, 3, 5]. With an empty array the clause becomes "in ()",
          // and a null array makes Select throw ArgumentNullException.
          string sqlCommand = "select * from TsName where TSID = ? and TSNumber in (" + string.Join(",", tsNos.Select(n => "?")) + ")";
          List<object> paramList = new List<object>() { tsid };
          // Cast<object> boxes each int so that the numbers can follow tsid in the single object
          // array that Query binds in order.
          paramList.AddRange(tsNos.Cast<object>());
          return db.Query<TsNameItem>(sqlCommand, paramList.ToArray());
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
    public async Task<int> SaveItem(TsNameItem item)
    {
      int result = 0;
      try
      {
        // An empty lookup inserts directly; otherwise the old row is deleted first so the insert
        // replaces it, and the number of rows inserted is returned.
        if (0 == (await GetItem(item.TSID, item.TSNumber)).Count())
        {
          using (var db = await Globals.DBConn.ConnectionRegion())
          {
            result = db.Insert(item);
          }
        }
        else
        {
          // DeleteItem removes the row only when its lookup finds exactly one; the Insert below
          // runs regardless.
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
    public async Task<int> DeleteItem(TsNameItem item)
    {
      int result = 0;
      try
      {
        // Zero or several matches skip the delete and return 0; otherwise the result is the number
        // of rows the statement removed.
        if (1 == (await GetItem(item.TSID, item.TSNumber)).Count())
        {
          using (var db = await Globals.DBConn.ConnectionRegion())
          {
            string sqlCommand = "delete from TsName where TSID = ? and TSNumber = ? ";
            List<object> paramList = new List<object>() { item.TSID, item.TSNumber };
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
          string sqlCommand = "delete from TsName where TSID = ?";
          // Deletes every name under the TSID without checking first; an unknown TSID removes
          // nothing.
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
        string[] lines = saveddata.Split(Globals.ReturnChar, StringSplitOptions.None);

        foreach (string line in lines)
        {
          if (string.IsNullOrEmpty(line))
          {
            continue;
          }
          // Three positional columns are read: TSID, TSNumber and TSName. For example "X\t7\tName"
          // gives TSNumber 7. A non-numeric second column throws FormatException, and fewer than
          // three columns throws IndexOutOfRangeException.
          string[] words = line.Split(Globals.TabChar);

          TsNameItem item = new TsNameItem()
          {
            TSID = words[0],
            TSNumber = int.Parse(words[1]),
            TSName = words[2],
          };

          // Rows are saved one by one, so lines before a failing one stay saved.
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
