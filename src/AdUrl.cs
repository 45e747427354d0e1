/*
 * Stores rows that pair a country code and state with a display state and a URL in a local SQLite
 * table, and reads them back by country alone or by country and state. Every method opens its own
 * connection from Globals.DBConn.ConnectionRegion and disposes it before returning, so no
 * connection is shared between calls. InsertFromTsv parses tab-separated text line by line and
 * hands each row to SaveItem. SaveItem replaces a row with the same country and state by calling
 * DeleteItem before inserting. Exceptions from any step are rethrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SQLite;
using Xamarin.Forms;

namespace MobileTechnician
{
  /// <summary>URL先</summary>
  [Table("AdUrl")]
  public class AdUrlItem
  {
    /// <summary>国</summary>
    [PrimaryKey]
    [Column("CountryCode")]
    public string CountryCode { get; set; }

    /// <summary>国地域</summary>
    [PrimaryKey]
    [Column("State")]
    public string State { get; set; }

    /// <summary>国地域(表示用)</summary>
    [Column("DisplayState")]
    public string DisplayState { get; set; }

    /// <summary>URL先</summary>
    [Column("Url")]
    public string Url { get; set; }
  }

  /// <summary>URL先</summary>
  class AdUrlRepository
  {
    /// <summary>URL先ファイル名</summary>
    public static readonly string FileName = AdUrlRepository.TableName + AdUrlRepository.Extension;

    /// <summary>URL先テーブル名</summary>
    public const string TableName = "AdUrl";

    /// <summary>URL先ファイル名の拡張子</summary>
    public const string Extension = ".tsv";

    /// <summary>
    /// URL先データを取得する
    /// </summary>
    /// <param name="countryCode">国コード</param>
    /// <param name="state">地域</param>
    /// <returns>取得結果</returns>
    public async Task<List<AdUrlItem>> GetItem(string countryCode, string state)
    {
      try
      {
        using (var db = await Globals.DBConn.ConnectionRegion())
        {
          // Both the column and the argument are upper-cased, so a stored "ab" matches a requested
          // "AB"; an unknown pair yields an empty list rather than null.
          var list = db.Table<AdUrlItem>().Where(m => m.CountryCode.ToUpper() == countryCode.ToUpper() && m.State.ToUpper() == state.ToUpper()).ToList();
          return list;
        }
      }
      catch (Exception e1)
      {
        throw e1;
      }
    }

    /// <summary>
    /// URL先データを取得する
    /// </summary>
    /// <param name="countryCode">国コード</param>
    /// <returns>取得結果</returns>
    public async Task<List<AdUrlItem>> GetItems(string countryCode)
    {
      try
      {
        using (var db = await Globals.DBConn.ConnectionRegion())
        {
          // The same case-insensitive match as GetItem, on the country only, so every state row
          // for that country is returned.
          var list = db.Table<AdUrlItem>().Where(m => m.CountryCode.ToUpper() == countryCode.ToUpper()).ToList();
          return list;
        }
      }
      catch (Exception e1)
      {
        throw e1;
      }
    }

    /// <summary>
    /// URL先データを保存する
    /// </summary>
    /// <param name="item">登録データ</param>
    /// <returns>可否</returns>
    public async Task<int> SaveItem(AdUrlItem item)
    {
      int result = 0;
      try
      {
        // An empty lookup means the key is new and the item is inserted directly; otherwise the
        // old row is removed first so the insert takes its place. The lookup ignores letter case,
        // so a row differing only in case counts as existing.
        if (0 == (await GetItem(item.CountryCode, item.State)).Count())
        {
          using (var db = await Globals.DBConn.ConnectionRegion())
          {
            // Insert returns the number of rows added, which becomes the method's result.
            result = db.Insert(item);
          }
        }
        else
        {
          // DeleteItem removes a row only when its own lookup finds exactly one; the Insert below
          // runs whatever DeleteItem removed.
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
    /// URL先データを削除する
    /// </summary>
    /// <param name="item">削除データ</param>
    /// <returns>可否</returns>
    public async Task<int> DeleteItem(AdUrlItem item)
    {
      int result = 0;
      try
      {
        // Deletes only when exactly one row matches; zero or several matches leave the table as it
        // is and return 0. The delete itself compares CountryCode and State with plain equality,
        // not the upper-cased match used by GetItem.
        if (1 == (await GetItem(item.CountryCode, item.State)).Count())
        {
          using (var db = await Globals.DBConn.ConnectionRegion())
          {
            string sqlCommand = "delete from AdUrl where CountryCode = ? and State = ? ";
            List<object> paramList = new List<object>() { item.CountryCode, item.State };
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

    /// <summary>URL先テーブルを削除する</summary>
    public async Task DeleteItemAll()
    {
      try
      {
        using (var db = await Globals.DBConn.ConnectionRegion())
        {
          // Removes every row of the table regardless of country.
          db.DeleteAll<AdUrlItem>();
        }
      }
      catch (Exception e1)
      {
        throw e1;
      }
    }

    /// <summary>
    /// ダウンロードしたTSVファイルを読み込んで、URL先テーブルに登録する
    /// </summary>
    /// <param name="saveddata">DBに登録する内容。</param>
    public async Task InsertFromTsv(string saveddata)
    {
      try
      {
        // StringSplitOptions.None keeps empty entries, such as the one after a trailing line
        // break, which the check below skips.
        string[] lines = saveddata.Split(Globals.ReturnChar, StringSplitOptions.None);

        foreach (string line in lines)
        {
          if (string.IsNullOrEmpty(line))
          {
            continue;
          }
          // Columns are positional: a line "A\tB\tC\tD" gives CountryCode A, State B, DisplayState
          // C and Url D. Fewer than four columns throws IndexOutOfRangeException, and extra
          // columns are ignored.
          string[] words = line.Split(Globals.TabChar);

          AdUrlItem item = new AdUrlItem()
          {
            CountryCode = words[0],
            State = words[1],
            DisplayState = words[2],
            Url = words[3],
          };

          // Rows are saved one at a time, so an exception on a later line leaves the earlier lines
          // already saved.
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
