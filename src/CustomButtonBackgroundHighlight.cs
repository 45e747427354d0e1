/*
 * A Button whose background starts fully transparent, since the hex colour has a zero alpha
 * channel.
 */
using Xamarin.Forms;

namespace MobileTechnician
{
    public class CustomButtonBackgroundHighlight : Button
    {
        public CustomButtonBackgroundHighlight()
        {
            //ボタンの初期背景色を設定する
            //ボタン上にタップした時の挙動については[custom_render.Android, Ios, Windows.Phone].ButtonBackgroundHighlightRendere.Change_Backgroundを参照
            BackgroundColor = Color.FromHex("#00000000");
        }
    }
}
