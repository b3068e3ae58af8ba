// Stand-in for the Access Database Engine 2016 installer (AccessDatabaseEngine2016_32.exe): registers the
// Microsoft.ACE.OLEDB.12.0 OLE DB provider under HKEY_CLASSES_ROOT\CLSID and installs nothing else.
using Microsoft.Win32;

class Installer
{
    static void Main()
    {
        using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(@"CLSID\{3BE786A0-0366-4F5C-9434-25CF162E475E}"))
        using (RegistryKey provider = key.CreateSubKey("OLE DB Provider"))
        {
            key.SetValue("", "Microsoft.ACE.OLEDB.12.0");
            provider.SetValue("", "Microsoft Office 16.0 Access Database Engine OLE DB Provider");
        }
    }
}
