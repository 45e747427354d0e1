/*
 * Declares the enums and structs shared across the app and the interfaces through which shared
 * code reaches device features. These features are clipboard, external storage, flashlight,
 * location, country lists, image size, network state, mail, phone, locale, browser, screen size
 * and Wi-Fi scanning. Several enums start at -1 or skip values, so their numbers differ from their
 * positions in the list.
 */
using System;
using System.Collections.Generic;

namespace MobileTechnician
{
	public enum AtwOutdoorUnitType
	{
		JALNEMEX,
		MONOBLOC
	}

	/// <summary>
	/// Numbers run -1, then 1 through 6 (OutdoorUnitErrorCodeRacPac to BranchBoxLED), then 8
	/// through 17; no member has 0 or 7, so default(ErrorTypeID) is not a named member.
	/// </summary>
	public enum ErrorTypeID
	{
		Unknown = -1,
		OutdoorUnitErrorCodeRacPac = 1,
		OutdoorUnitFlashPattern,
		OutdoorUnitFlashCount3,
		OutdoorUnitFlashCount4,
		OutdoorUnitFlashCount5,
		BranchBoxLED,
		/// <summary>
		/// The explicit 8 leaves 7 unused, so OutdoorUnitErrorCodeAtw ends up as 17; adding a
		/// member before this line shifts only the members up to it.
		/// </summary>
		CentralControllerErrorCode = 8,
		OutdoorUnitErrorCodeVrf,
		IndoorUnitLEDRacPac,
		RemoteControllerErrorCode,
		IndoorUnitLEDVrf,
		WiredRemoteControllerErrorCode,
		WirelessLANAdaptorLED,
		HydraulicIndoorUnitFlashCount,
		OutdoorUnitFlashCountAtw,
		OutdoorUnitErrorCodeAtw
	}
	public interface IApplicationInfo
	{
		string GetApplicationName();		// アプリケーション名の返却

		string GetPackageName();		// パッケージ名の返却

		string GetApplicationVersion();	// アプリケーションバージョンの返却

		int GetBuildVersion();	        // アプリケーションビルドバージョンの返却
	}

	public interface IClipBoardService
	{
		void Copy(string title, string copyWords);			// クリップボードへのコピー
		string Paste();										// クリップボードのペースト
	}

	public interface IExternalStorage
	{
		Globals.ExternalStorageStatus HasExternalStarage();	// 外部ストレージ利用可否
		string GetExternalStrageFolderName();				// 外部ストレージフォルダ名取得
		bool CheckSdRootFolder();							// SDカードルートフォルダ存在確認、SDカードルートフォルダ作成

	}

	/// <summary>
	/// フラッシュライトクラス
	/// </summary>
	public interface IFlashlightFunction
	{
        bool HasFlashlight();							// フラッシュライト可否取得
		bool FlashOperation(bool OnOff, out bool hasError);     // フラッシュOnOff指示、OnOff参照
		bool GetFlashOperation();							// フラッシュOnOff現在値取得
	}

	/// <summary>
	/// GPSなどの位置情報クラス
	/// </summary>
	public interface IGeoLocator
	{
		bool AvailableGps ( out bool availableWifi );		// GPS利用可否
		void Start ();										// 確認開始
		void Stop ();										// 確認停止
		void GetLocation();									// 位置情報取得
		System.Threading.Tasks.Task<LocationEventArgs> GetAddress(double latitude, double longitude);	// 位置情報から住所取得
		string GetIsoCountryCode();							// 国コード取得 ex)jp, fr, us
	}

	/// <summary>
	/// 国リスト取得
	/// </summary>
	public interface IGetCountryList
	{
		List<OsCountryItems> GetCountryList();              // 国リスト取得
	}

	/// <summary>
	/// 画像サイズ取得クラス
	/// </summary>
	/// <remarks>
	/// プロジェクト共有で.NET標準のSystem.Drawingが利用できないため作成。
	/// </remarks>
	public interface IGetImageSize
	{
		bool GetSize(string fileName, out double w, out double h);	// 画像ファイル指定して、画像サイズ取得
	}

	/// <summary>
	/// ネットワーク情報クラス
	/// </summary>
	public interface IGetNetworkInfo
	{
		bool IsOnline(out bool isWifi);						// ネットワーク情報取得
		bool HasWiFi();
	}

	/// <summary>
	/// Xamarin.Forms.Platformが依存しているアセンブリのバージョンアップなどもあるために、一時保持して後で統合を行うために作成
	/// </summary>
	public interface IGetOldProperty
	{
		/// <summary>
		/// 旧構成からProperty(prefファイル)を読み込む
		/// </summary>
		Dictionary<string, string> OldProperty();
	}

	public interface ILocalize
	{
		void SetLocale();									// Locale情報をセット
		string GetLanguageCode();							// 言語の取得
	}

	/// <summary>
	/// メールクラス
	/// </summary>
	public interface IMailFunction
	{
		bool CanSendMail();									// メール送信とメール添付の可否を確認
		bool HavePermissionAttachFile();                    // 添付ファイルのパーミッション状態取得
        void SendMail(string To, string Subject, string Body, string PDF);		// メール送信し、添付ファイルを追加
	}

	/// <summary>
	/// 電話（音声）クラス
	/// </summary>
	public interface IPhoneFunction
	{
		bool CanPhone();											// 電話機能が使用できる否かの判断
		void CallPhone(string TelNumber);							// 電話発信
	}

	/// <summary>
	/// ファイル操作に使うインターフェース
	/// </summary>
	public interface ISQLiteConn
	{
		System.Threading.Tasks.Task<string> DbCopy();           // データベースのコピーをし、コピー先のファイル名を戻す
	}

	public interface IWebBrowserService
	{
		void Open (Uri uri);
	}

	/// <summary>
	/// Because None is -1, WallMounted is 0, and default(IndoorModelType) is WallMounted, not None.
	/// </summary>
	public enum IndoorModelType
	{
		None = -1,
		WallMounted,
		Cassette,
		FloorCeiling,
		Duct,
		Floor
	};
	/// <summary>
	/// Clear is -1, so Temperature is 0 and is the default value; Pressure is 1.
	/// </summary>
	public enum PtInputMode
	{
		Clear = -1,
		Temperature,
		Pressure
	};

	public enum PtOutputMode
	{
		Liquid,
		Gas
	};

	/// <summary>
	/// R407C is 0, R410A 1, R22 2 and R32 3; reordering the members changes these numbers.
	/// </summary>
	public enum TypeRefrigerant
	{
		R407C = 0,
		R410A,
		R22,
		R32
	};

	/// <summary>
	/// Unknown is 0 and so is the default; the other reasons run from 1 to 4 in order.
	/// </summary>
	public enum UserRegistResponseReason
	{
		Unknown = 0,			// なんらかのエラーが発生
		UnmatchedPassword,		// パスワードが不一致（既存ユーザーの時のみ）
		NoEntity,				// システムのエラー
		NoUser,					// ユーザーが存在しない
		ExistsUser				// ユーザーが存在している
	};

	/// <summary>
	/// Every failure case is negative (-6 to -1) and every reported state positive (1 to 3), so the
	/// sign alone separates failure from a reply; 0 is the unset default.
	/// </summary>
	public enum XMLLoaderReturnValue
	{
		DownloadFiluar	= -6,   // ダウンロード失敗
		ImageNull		= -5,	// イメージ取得失敗
		StreamNull		= -4,
		UrlNull			= -3,	// URL取得失敗
		NetworkOff		= -2,	// ネットワーク接続失敗あるいはその他の理由でデータベース・インターネットの双方にもアクセス出来なかった場合
		Exception		= -1,	// 想定外の接続失敗
		Unknown			= 0,	// メッセージ出力前の初期値（直接取得は想定しない値）
		Disable			= 1,	// メンテナンス中
		Enable			= 2,	// 起動可能
		OutOfPeriod		= 3     // 有効期間外
	};
}
namespace MobileTechnician.Interfaces
{
	public interface IDeviceInfo
	{
		/// <summary>
		/// メジャー/マイナーバージョンのアップかどうか確認する
		/// </summary>
		/// <param name="major">メジャーバージョン</param>
		/// <param name="minor">マイナーバージョン</param>
		bool IsUpperVersion(int major, int minor);
    string GetDeviceVersion();
    string GetManufacturerName();
    string GetModelName();
  }
}
namespace MobileTechnician.Interfaces
{
	public interface IScreenSize
	{
		int GetHeight ();
		int GetWidth ();
	}
}
namespace MobileTechnician.Interfaces
{
	public interface IWifiNetworks
  {
    bool CheckPermissionForWifiAnalyzer();
    // 測定開始
    void Start(WifiFreqBand SelectedFrequencyBand, WiFiResultType resultType);
		// 測定終了
		void Stop();
	}

	/// <summary>
	/// Being a struct, taking a WifiResult out of a list gives a copy, so changed fields must be
	/// written back to take effect.
	/// </summary>
	public struct WifiResult
	{
		public string SSID;
		public int Level;
		public int Channel;
		public WifiFreqBand FrequencyBand;      // enumで2.4G,5G ○GHzを持たせる
		public int PointColorNumber;            // グラフ描画の点の色
    public int PointLineNumber;             // グラフ描画の点の配置 0から始まる
		public string BSSID;
	}

	/// <summary>
	/// GHz24 is 0 and therefore the default band for a new WifiResult or WifiListResult.
	/// </summary>
	public enum WifiFreqBand
	{
		GHz24 = 0,
		GHz50
	};
	public enum WiFiResultType
  {
    Graph = 0,
    List
  }

	/// <summary>
	/// Also a value type with public fields, so assignments copy the whole record.
	/// </summary>
	public struct WifiListResult
	{
		public string SSID;
		public string Capabilities;
		public int Level;
		public int Frequency;			// 周波数・単位Mhz
		public int Channel;				// 上記周波数から算出したチャンネル番号
		public WifiFreqBand FrequencyBand;      // enumで2.4G,5G ○GHzを持たせる
		public string BSSID;
	}
}
