/*
 * Describes one file by path, hash, size and URL; each string starts null despite its non-nullable
 * type.
 */
namespace Alnolix.Authorization.UserApplicationsApiModel.App
{
    public class AppFile
    {
        public string Path { get; set; } = null!;
        public string Hash { get; set; } = null!;
        public long Size { get; set; }
        public string URL { get; set; } = null!;
    }
}
