/*
 * Loads two tray icons from resources embedded in this assembly when the class is first used; Load
 * also serves other code that reads embedded files by manifest name.
 */
using System.Drawing;
using System.IO;

namespace Solredex.CC.AppResource.Properties
{
    /// <summary>
    /// 程序资源：托盘图标（空白占位图标，嵌入程序集）
    /// </summary>
    public static class Resources
    {
        public static Icon Logo { get; } = new Icon(Load("Logo.ico"));

        public static Icon FlickerTransparent { get; } = new Icon(Load("FlickerTransparent.ico"));

        internal static Stream Load(string name)
        {
            return typeof(Resources).Assembly.GetManifestResourceStream(name);
        }
    }
}
