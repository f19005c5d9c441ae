/*
 * Small helpers over HKEY_CURRENT_USER that open a key for each call and dispose it at once, so no
 * handle outlives a call.
 */
using Microsoft.Win32;

namespace Solredex.CC.RegistryHelper
{
    /// <summary>
    /// 注册表（HKEY_CURRENT_USER）
    /// </summary>
    public class RegistryProvider
    {
        public bool IsRegeditExit(string path)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path))
            {
                // OpenSubKey gives null for a missing path, and that is the whole test.
                return key != null;
            }
        }

        /// <summary>
        /// 删除该项下的所有值
        /// </summary>
        public void ClearRegistryItem(string path)
        {
            // Opened writable, and the key is required to exist; its values are removed but its
            // subkeys are kept.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path, true))
            {
                foreach (string name in key.GetValueNames())
                {
                    key.DeleteValue(name);
                }
            }
        }

        public void CreateRegEditItem(string parent, string name)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(parent))
            {
                // Creates or opens the parent, then creates the child and disposes the child
                // handle at once.
                key.CreateSubKey(name).Dispose();
            }
        }

        public string GetRegValue(string path, string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path))
            {
                // A value of another type, such as a DWORD, comes back null, the same as a missing
                // value.
                return key == null ? null : key.GetValue(name) as string;
            }
        }

        public void SetRegValue(string path, string name, string value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(path))
            {
                key.SetValue(name, value);
            }
        }

        public void DeleteRegistryValue(string path, string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path, true))
            {
                if (key != null)
                {
                    // Passing false makes a missing value a no-op instead of an exception.
                    key.DeleteValue(name, false);
                }
            }
        }
    }
}
