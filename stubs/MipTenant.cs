// Stand-in for the Microsoft Information Protection SDK and the tenant's protection service behind
// it. The package registry here does not serve the SDK and these machines can't reach its sign-in
// and protection service, so this reads the tenant's sensitivity labels and protection templates
// from tenant.json in the MipData folder, anew on each call. It holds only what AipFileManager calls.
using System.Text.Json;

namespace MipSdk.StandIn
{
    /// <summary>
    /// One label or protection template of the tenant.
    /// </summary>
    public class MipEntry
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
    }

    /// <summary>
    /// The tenant's label policy and protection templates, as tenant.json holds them.
    /// </summary>
    public class MipTenant
    {
        public const string FileName = "tenant.json";

        private static readonly JsonSerializerOptions _options = new() { PropertyNameCaseInsensitive = true };

        private readonly string _path;

        public MipTenant(string mipDataPath)
        {
            _path = Path.Combine(mipDataPath, FileName);
        }

        public List<MipEntry> ListLabels() => Read().Labels;

        public List<MipEntry> ListTemplates() => Read().Templates;

        /// <summary>
        /// A missing or unreadable file throws, as a failed call to the service would.
        /// </summary>
        private TenantFile Read()
        {
            return JsonSerializer.Deserialize<TenantFile>(File.ReadAllText(_path), _options)
                ?? throw new InvalidDataException($"{_path} holds no tenant.");
        }

        private class TenantFile
        {
            public List<MipEntry> Labels { get; set; } = new();
            public List<MipEntry> Templates { get; set; } = new();
        }
    }
}
