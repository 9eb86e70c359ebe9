/*
 * Contract for a versioned, per-platform manifest of asset entries, each looked up by name for its
 * file, version, size and URL, filled by AddEntry or from a bundle directory.
 */
namespace Princess.Game.Asset {
    using Princess.Utils.Json;

    public interface IAssetManifest : IJsonSerializable {
        int Version { get; set; }
        string Platform { get; }
        int EntryCount { get; }

        string Entry(string name);
        long EntryVersion(string name);
        long EntrySize(string name);
        void AddEntry(string assetName, string fileName, string hash, long size);
        string GetAssetUrl(string name);
        void LoadFromFileSystem(string bundleDir);
    }
}
