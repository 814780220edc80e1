// Stand-in for Windows.Storage.Streams (net10.0 only): a thumbnail read from a real file.
namespace Windows.Storage.Streams;

internal interface IRandomAccessStreamReference
{
    Task<RandomAccessStreamWithContentType> OpenReadAsync();
}

internal sealed class RandomAccessStreamReference(string path) : IRandomAccessStreamReference
{
    public Task<RandomAccessStreamWithContentType> OpenReadAsync() => Task.FromResult(new RandomAccessStreamWithContentType(path));
}

internal sealed class RandomAccessStreamWithContentType(string path) : IDisposable
{
    private readonly FileStream file = File.OpenRead(path);

    public ulong Size => (ulong)file.Length;

    public string ContentType => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        _ => "",
    };

    public Stream GetInputStreamAt(ulong position)
    {
        file.Position = (long)position;
        return file;
    }

    public void Dispose() => file.Dispose();
}

internal sealed class DataReader(Stream input) : IDisposable
{
    private byte[] loaded = [];
    private int next;

    public async Task<uint> LoadAsync(uint count)
    {
        var buffer = new byte[count];
        var read = await input.ReadAtLeastAsync(buffer, buffer.Length, throwOnEndOfStream: false);
        loaded = [.. loaded.AsSpan(next), .. buffer.AsSpan(0, read)];
        next = 0;
        return (uint)read;
    }

    public void ReadBytes(byte[] bytes)
    {
        loaded.AsSpan(next, bytes.Length).CopyTo(bytes);
        next += bytes.Length;
    }

    public void Dispose() => input.Dispose();
}
