/*
 * Names the metadata keys under which Book stores its author, players, organization, share code,
 * module id, version, default camera setting and dependency list, plus the alphabet for generated
 * codes.
 */
namespace ValdeDor.Common.Assets.Types.Books
{
    public class Constants : ValdeDor.Common.Utilities.Constants
    {
        public static readonly string AUTHOR = "Author";
        public static readonly string PLAYERS = "Players";
        public static readonly string ORG = "Org";
        public static readonly string SHARECODE = "ShareCode";
        public static readonly string MODULE_ID = "ModuleId";
        public static readonly string BOOK_VERSION = "Version";
        public static readonly string DEFAULTCAMERASETTING = "Default Camera Setting";
        /// <summary>
        /// Its value is the ';'-joined guid list written when a Book.Json is built.
        /// </summary>
        public static readonly string DEPENDENCIES = "Dependencies";
        /// <summary>
        /// The characters a generated share code is made of.
        /// </summary>
        public static readonly string CODE_CHARS = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
    }
}
