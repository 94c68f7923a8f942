// Stand-in for the SQLite.Net-PCL platform types: the package sqlite-net-pcl loads the native SQLite library
// itself (e_sqlite3, shipped beside the program), so a platform only names where the program runs.
namespace SQLite.Net.Interop
{
    public interface ISQLitePlatform
    {
    }
}

namespace SQLite.Net.Platform.Win32
{
    public class SQLitePlatformWin32 : SQLite.Net.Interop.ISQLitePlatform
    {
    }
}
