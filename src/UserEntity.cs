/*
 * Describes a user record kept in a DynamoDB table keyed by mail address, together with fields
 * that stay only on the device, and the request and response parameter classes used for user
 * registration. WriteCurrentProperties and ReadCurrentProperties copy a subset of the fields to
 * and from the Xamarin.Forms Application.Current.Properties dictionary under keys taken from
 * Globals. ReadCurrentProperties supplies defaults when keys are missing.
 * GetUserRegistResponseReasonString turns a registration failure code into localized text from
 * AppResources.
 */
using Amazon.DynamoDBv2.DataModel;
using MobileTechnician.Resx;
using System;
using Xamarin.Forms;

namespace MobileTechnician
{
  /// <summary>
  /// The DynamoDB object persistence model skips properties marked DynamoDBIgnore, so Operation,
  /// CountryName, GDPR, CCPA and MinorsConfirmation never reach the table. MailAddress is the hash
  /// key, so two entities with the same address map to one item.
  /// </summary>
  [DynamoDBTable("MT_Users")]
  public class UserEntity
  {
    /// <summary>
    /// メールアドレス(またはユーザID)
    /// </summary>
    [DynamoDBHashKey]
    public string MailAddress { get; set; }

    /// <summary>
    /// ユーザ名
    /// </summary>
    [DynamoDBProperty("Name")]
    public string Name { get; set; }

    /// <summary>
    /// 社員コード(または会社名)
    /// </summary>
    [DynamoDBProperty("Company")]
    public string Company { get; set; }

    /// <summary>
    /// 国
    /// </summary>
    [DynamoDBProperty("Country")]
    public string Country { get; set; }

    /// <summary>
    /// メールニュースの許可
    /// </summary>
    [DynamoDBProperty("MailNews")]
    public bool MailNews { get; set; }

    /// <summary>
    /// 登録日
    /// </summary>
    [DynamoDBProperty("RegistrationDate")]
    public string RegistrationDate { get; set; }

    /// <summary>
    /// 操作
    /// </summary>
    [DynamoDBIgnore]
    public string Operation { get; set; }

    /// <summary>
    /// 国表示名
    /// </summary>
    [DynamoDBIgnore]
    public String CountryName { get; set; }

    /// <summary>
    /// GDPR
    /// </summary>
    [DynamoDBIgnore]
    public bool GDPR { get; set; }

    /// <summary>
    /// CCPA
    /// </summary>
    [DynamoDBIgnore]
    public bool CCPA { get; set; }

    /// <summary>
    /// 保護者の同意
    /// </summary>
    [DynamoDBIgnore]
    public bool MinorsConfirmation { get; set; }

    /// <summary>
    /// ユーザプロパティ情報を保存する
    /// </summary>
    /// <param name="ue">ユーザ情報</param>
    public static void WriteCurrentProperties(UserEntity ue)
    {
      // Eight values are written. RegistrationDate, Operation and CountryName are not, so
      // ReadCurrentProperties cannot bring them back and leaves them null. This method only places
      // the values in the dictionary and does not itself ask Xamarin.Forms to persist them.
      Application.Current.Properties[Globals.Prop_UserMailAddress] = ue.MailAddress;
      Application.Current.Properties[Globals.Prop_UserName] = ue.Name;
      Application.Current.Properties[Globals.Prop_UserCompany] = ue.Company;
      Application.Current.Properties[Globals.Prop_UserCountry] = ue.Country;
      Application.Current.Properties[Globals.Prop_UserMailNews] = ue.MailNews;
      Application.Current.Properties[Globals.Prop_UserGDPR] = ue.GDPR;
      Application.Current.Properties[Globals.Prop_UserCCPA] = ue.CCPA;
      Application.Current.Properties[Globals.Prop_UserMinorsConfirmation] = ue.MinorsConfirmation;
    }

    /// <summary>
    /// ユーザプロパティ情報を元に戻す
    /// </summary>
    /// <returns>ユーザ情報</returns>
    public static UserEntity ReadCurrentProperties()
    {
      // Each field falls back to an empty string or false when its key is absent. On a device
      // where nothing was written, the result therefore has empty text fields and all flags off.
      UserEntity result = new UserEntity();

      if (Application.Current.Properties.ContainsKey(Globals.Prop_UserMailAddress))
      {
        // The cast expects the string written by WriteCurrentProperties. A value of another type
        // under the same key throws InvalidCastException, while a stored null comes back as null
        // rather than the empty fallback.
        result.MailAddress = (string)Application.Current.Properties[Globals.Prop_UserMailAddress];
      }
      else
      {
        result.MailAddress = "";
      }
      if (Application.Current.Properties.ContainsKey(Globals.Prop_UserName))
      {
        result.Name = (string)Application.Current.Properties[Globals.Prop_UserName];
      }
      else
      {
        result.Name = "";
      }
      if (Application.Current.Properties.ContainsKey(Globals.Prop_UserCompany))
      {
        result.Company = (string)Application.Current.Properties[Globals.Prop_UserCompany];
      }
      else
      {
        result.Company = "";
      }
      if (Application.Current.Properties.ContainsKey(Globals.Prop_UserCountry))
      {
        result.Country = (string)Application.Current.Properties[Globals.Prop_UserCountry];
      }
      else
      {
        result.Country = "";
      }
      if (Application.Current.Properties.ContainsKey(Globals.Prop_UserMailNews))
      {
        // Unboxing to bool throws if the key holds null or a value that is not a bool. The same
        // holds for the GDPR, CCPA and MinorsConfirmation reads below.
        result.MailNews = (bool)Application.Current.Properties[Globals.Prop_UserMailNews];
      }
      else
      {
        result.MailNews = false;
      }
      if (Application.Current.Properties.ContainsKey(Globals.Prop_UserGDPR))
      {
        result.GDPR = (bool)Application.Current.Properties[Globals.Prop_UserGDPR];
      }
      else
      {
        result.GDPR = false;
      }
      if (Application.Current.Properties.ContainsKey(Globals.Prop_UserCCPA))
      {
        result.CCPA = (bool)Application.Current.Properties[Globals.Prop_UserCCPA];
      }
      else
      {
        result.CCPA = false;
      }
      if (Application.Current.Properties.ContainsKey(Globals.Prop_UserMinorsConfirmation))
      {
        result.MinorsConfirmation = (bool)Application.Current.Properties[Globals.Prop_UserMinorsConfirmation];
      }
      else
      {
        result.MinorsConfirmation = false;
      }

      return result;
    }

    /// <summary>
    /// ユーザ情報登録の結果コードを文字列に変換
    /// </summary>
    /// <param name="code">結果コード</param>
    /// <returns>文字列</returns>
    public static string GetUserRegistResponseReasonString(UserRegistResponseReason code)
    {
      // Only four codes have localized text; every other value falls through to the default branch
      // and yields an empty string.
      switch (code)
      {
        case UserRegistResponseReason.UnmatchedPassword:
          return AppResources.UserRegistResponseReason_UnmatchedPassword;

        case UserRegistResponseReason.NoEntity:
          return AppResources.UserRegistResponseReason_NoEntity;

        case UserRegistResponseReason.NoUser:
          return AppResources.UserRegistResponseReason_NoUser;

        case UserRegistResponseReason.ExistsUser:
          return AppResources.UserRegistResponseReason_ExistsUser;

        default:
          return string.Empty;
      }
    }
  }

  /// <summary>
  /// ユーザ情報登録Lambda要求パラメータ
  /// </summary>
  public class RegistrationRequestParam
  {
    /// <summary>
    /// ユーザ情報
    /// </summary>
    public UserEntity UserData { get; set; }

    /// <summary>
    /// パスワード
    /// </summary>
    public string Password { get; set; }

    /// <summary>
    /// 以前のメールアドレス
    /// </summary>
    public string OldMailAddress { get; set; }
  }

  /// <summary>
  /// ユーザ情報登録Lambda応答パラメータ
  /// </summary>
  public class RegistrationResponseParam
  {
    /// <summary>
    /// 登録の可否
    /// </summary>
    public bool Succeed { get; set; }

    /// <summary>
    /// 失敗理由
    /// </summary>
    public UserRegistResponseReason Reason { get; set; }

    /// <summary>
    /// ユーザ情報
    /// </summary>
    public UserEntity UserData { get; set; }

    /// <summary>
    /// ユーザID
    /// </summary>
    public string UserID { get; set; }
  }
}
