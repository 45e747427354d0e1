/*
 * Looks up localized strings in the embedded AppResources set for Globals.BaseCulture, returning
 * the caller's substitute when a value is missing, empty or the lookup throws. SetLocale applies
 * the platform language through ILocalize and copies the resulting current culture into Globals.
 * It therefore has to run before GetString, so that lookups use the chosen culture.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Resources;
using Xamarin.Forms;

namespace MobileTechnician
{
	public class Localize
	{
        //-----------------------------------------------------
		// リソースデータを取得します
		//-----------------------------------------------------
		public static String GetString(String key, String substitute)
        {
			// A new ResourceManager is created on every call, over the resources embedded in this
			// assembly.
			var rm = new ResourceManager("MobileTechnician.Resx.AppResources", typeof(Localize).GetTypeInfo().Assembly);

            try
			{
                String ret = rm.GetString(key, Globals.BaseCulture);

				// A key that exists but holds an empty value counts as missing, so the substitute
				// is returned in both cases.
				if (String.IsNullOrEmpty(ret)) { return substitute; }
                return ret;
			}
			catch (Exception) { return substitute; }
		}

        //-----------------------------------------------------
        // CultureInfoの設定
        //-----------------------------------------------------
        public static void SetLocale()
        {
            // アプリの言語設定を行う
            DependencyService.Get<ILocalize>().SetLocale();

            // Globals用
            Globals.BaseCulture = CultureInfo.CurrentCulture;
            Globals.BaseCultureForCalendar = CultureInfo.CurrentCulture;

            // Reading ShortDatePattern probes whether the culture's date formatting works at
            // runtime. If it throws, the exception is recorded and dates fall back to the
            // invariant culture, while string lookups keep using BaseCulture.
            try
            {
                // c_shortDatePatternで取得を試みて、実行時にException発生すれば、invariantで使用する。20220830
                String dummy = Globals.BaseCultureForCalendar.DateTimeFormat.ShortDatePattern;
            }
            catch(Exception e)
            {
                Globals.AppException.Ex = e;
                Globals.BaseCultureForCalendar = CultureInfo.InvariantCulture;
            }
        }
    }
}
