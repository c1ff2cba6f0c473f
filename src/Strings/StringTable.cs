// The obfuscator's hidden string table. Its strings stay hidden: no id is decoded here, and each
// id gives only the placeholder "#" followed by the id (15422 gives "#15422").
namespace Strings
{
    internal static class StringTable
    {
        internal static string FOOLzSYTZ7(int id)
        {
            return "#" + id;
        }
    }
}
