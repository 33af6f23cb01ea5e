using Microsoft.Win32;

namespace AlmeVio
{
    public class ModifyRegistry
    {
        /// <summary>
        /// Creates the sub key under the base key (or opens it) and sets the string value.
        /// </summary>
        public void Write(string name, string value, RegistryKey baseKey, string subKey)
        {
            using (RegistryKey key = baseKey.CreateSubKey(subKey))
            {
                key.SetValue(name, value);
            }
        }
    }
}
