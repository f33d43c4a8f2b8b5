namespace Dalrenor.Generation;

/// <summary>A random id for this device, kept in one file so pending hosted jobs name the device that made them.</summary>
public static class HostedDeviceId
{
    private static readonly object Gate = new();

    public static string GetOrCreate(string path)
    {
        lock (Gate)
        {
            if (File.Exists(path) && Guid.TryParse(File.ReadAllText(path).Trim(), out var existing))
                return existing.ToString("D");
            var id = Guid.NewGuid().ToString("D");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(path, id);
            return id;
        }
    }
}
